/*
 * A screen-share source picker that fills two lists, displays and application windows, from an
 * enumerator once the window opens, and closes with the chosen source or null. Each enumeration
 * runs on the thread pool, and its tiles are added to the bound collections once that call
 * returns. Each list's selection handler clears the other list, with _syncingSelection stopping
 * the handlers from re-entering, so at most one tile is selected. That tile is kept in
 * _selectedTile, which enables Share and is what Confirm returns. Closing the window disposes
 * every tile.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using MELRAVAN.Common.ScreenShare;

namespace MELRAVAN.Avalonia.View
{
    /// <summary>
    /// Screen-share source picker. Enumerates sources on a background thread
    /// once the window has opened and populates the lists as each call returns.
    /// </summary>
    public partial class ScreenSourcePickerWindow : Window
    {
        private static readonly log4net.ILog Log =
            log4net.LogManager.GetLogger("screen-share", "screen-share");

        private readonly IScreenSourceEnumerator _enumerator;
        private readonly ObservableCollection<ScreenSourceTile> _displays = new();
        private readonly ObservableCollection<ScreenSourceTile> _applications = new();

        private readonly ListBox _displaysList;
        private readonly ListBox _applicationsList;
        private readonly Button _shareButton;
        private readonly TextBlock _noApplicationsText;
        private bool _syncingSelection;
        private ScreenSourceTile _selectedTile;

        /// <summary>
        /// With a null enumerator, OnOpened returns at once so both lists stay empty, and Confirm
        /// skips the restore step through the null-conditional call.
        /// </summary>
        public ScreenSourcePickerWindow() : this(null)
        {
        }

        internal ScreenSourcePickerWindow(IScreenSourceEnumerator enumerator)
        {
            InitializeComponent();

            _enumerator = enumerator;
            _displaysList = DisplaysList;
            _applicationsList = ApplicationsList;
            _shareButton = ShareButton;
            _noApplicationsText = NoApplicationsText;

            _displaysList.ItemsSource = _displays;
            _applicationsList.ItemsSource = _applications;

            Opened += OnOpened;
            Closed += OnClosed;
            KeyDown += OnKeyDown;
        }

        private async void OnOpened(object sender, EventArgs e)
        {
            IScreenSourceEnumerator enumerator = _enumerator;
            if (enumerator == null) return;

            try
            {
                // Task.Run keeps enumeration off the UI thread, and the await resumes on the UI
                // context before the bound collection is changed. Monitors are listed before
                // windows are enumerated, so displays can appear first.
                IReadOnlyList<ScreenSourceCandidate> monitors = await Task.Run(() => enumerator.EnumerateMonitors());
                foreach (ScreenSourceCandidate source in monitors)
                {
                    _displays.Add(new ScreenSourceTile(source));
                }

                IReadOnlyList<ScreenSourceCandidate> windows = await Task.Run(() => enumerator.EnumerateWindows());
                foreach (ScreenSourceCandidate source in windows)
                {
                    _applications.Add(new ScreenSourceTile(source));
                }

                // This runs only after both enumerations finish, so an exception in either call
                // leaves the flag at its XAML value.
                _noApplicationsText.IsVisible = _applications.Count == 0;
            }
            catch (Exception ex)
            {
                // Tiles added before the failure stay listed. The exception is not rethrown,
                // because this is an async void event handler.
                Log.Warn("[SCREENSHARE] Source enumeration failed: " + ex.Message);
            }
        }

        private void OnDisplaysSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Clearing the other list raises that list's SelectionChanged, and the flag makes that
            // handler return early. UpdateSelection then runs once, from the handler the user
            // triggered.
            if (_syncingSelection) return;
            if (_displaysList.SelectedItem != null)
            {
                _syncingSelection = true;
                _applicationsList.SelectedItem = null;
                _syncingSelection = false;
            }

            UpdateSelection();
        }

        private void OnApplicationsSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_syncingSelection) return;
            if (_applicationsList.SelectedItem != null)
            {
                _syncingSelection = true;
                _displaysList.SelectedItem = null;
                _syncingSelection = false;
            }

            UpdateSelection();
        }

        private void UpdateSelection()
        {
            // Displays are checked first, but after the syncing above only one list can have a
            // selection. When both lists are cleared, the result is null and Share is disabled.
            _selectedTile = (_displaysList.SelectedItem ?? _applicationsList.SelectedItem) as ScreenSourceTile;
            _shareButton.IsEnabled = _selectedTile != null;
        }

        private void OnItemDoubleTapped(object sender, TappedEventArgs e)
        {
            // This confirms whatever _selectedTile holds. When nothing is selected, Confirm
            // returns without closing.
            Confirm();
        }

        private void OnShareClick(object sender, RoutedEventArgs e)
        {
            Confirm();
        }

        private void OnCancelClick(object sender, RoutedEventArgs e)
        {
            Cancel();
        }

        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Cancel();
            }
        }

        private void OnHeaderPointerPressed(object sender, PointerPressedEventArgs e)
        {
            // Only a left-button press starts a window drag, so other buttons on the header do
            // nothing.
            if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            {
                BeginMoveDrag(e);
            }
        }

        /// <summary>
        /// Closes the picker with the chosen <see cref="ScreenShareSource"/>.
        /// Restores a minimized window via the enumerator before returning so
        /// the caller receives a source whose capture target is mapped.
        /// </summary>
        private void Confirm()
        {
            ScreenSourceTile tile = _selectedTile;
            if (tile == null) return;

            ScreenShareSource source = tile.Source;
            if (source.Kind == ScreenShareSourceKind.Window && source.IsMinimized)
            {
                try
                {
                    _enumerator?.RestoreWindowIfMinimized(source.Handle);
                }
                catch (Exception ex)
                {
                    // A failed restore is only logged, and the source is still returned to the
                    // caller.
                    Log.Debug("[SCREENSHARE] RestoreWindowIfMinimized threw: " + ex.Message);
                }
            }

            Close(source);
        }

        private void Cancel()
        {
            // A null result tells the caller that the dialog was cancelled, whether by the Cancel
            // button or Escape.
            Close(null);
        }

        private void OnClosed(object sender, EventArgs e)
        {
            // This runs after both Confirm and Cancel. The collections are cleared afterwards so
            // the lists no longer hold disposed tiles.
            foreach (ScreenSourceTile tile in _displays) tile.Dispose();
            foreach (ScreenSourceTile tile in _applications) tile.Dispose();
            _displays.Clear();
            _applications.Clear();
        }
    }
}
