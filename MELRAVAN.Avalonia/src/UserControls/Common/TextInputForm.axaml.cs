/*
 * A reusable text field control that keeps a bindable text property in step with an inner TextBox
 * and drives a hint placeholder, a unit label, a leading icon, a read-only flag, password masking
 * with an eye toggle, and an error border with tip text. The constructor loads the markup, looks
 * up the named child controls and runs each Apply method once. After that, OnPropertyChanged sends
 * each property change to the Apply methods it affects. Every Apply method does nothing when the
 * child control it needs was not found. The TextBox and check box handlers feed user input back
 * into the properties, and eye icons are cached per URI across all instances.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using MELRAVAN.Common;

namespace MELRAVAN.Avalonia.View.UserControls.Common
{
    public partial class TextInputForm : UserControl
    {
        public static readonly StyledProperty<string> PropTextProperty =
            AvaloniaProperty.Register<TextInputForm, string>(nameof(PropText), string.Empty);
        public static readonly StyledProperty<string?> PropHintTextProperty =
            AvaloniaProperty.Register<TextInputForm, string?>(nameof(PropHintText));
        public static readonly StyledProperty<string?> PropUnitTextProperty =
            AvaloniaProperty.Register<TextInputForm, string?>(nameof(PropUnitText));
        public static readonly StyledProperty<string?> PropTipsTextProperty =
            AvaloniaProperty.Register<TextInputForm, string?>(nameof(PropTipsText));
        public static readonly StyledProperty<IImage?> PropImageSourceProperty =
            AvaloniaProperty.Register<TextInputForm, IImage?>(nameof(PropImageSource));
        public static readonly StyledProperty<bool> PropIsReadOnlyProperty =
            AvaloniaProperty.Register<TextInputForm, bool>(nameof(PropIsReadOnly));
        public static readonly StyledProperty<bool> PropIsNeedHiddenProperty =
            AvaloniaProperty.Register<TextInputForm, bool>(nameof(PropIsNeedHidden));
        /// <summary>
        /// Only matters while PropIsNeedHidden is true; true means the text is shown unmasked and
        /// the eye box is checked.
        /// </summary>
        public static readonly StyledProperty<bool> PropIsShowHiddenProperty =
            AvaloniaProperty.Register<TextInputForm, bool>(nameof(PropIsShowHidden));
        public static readonly StyledProperty<bool> PropIsShowErrorProperty =
            AvaloniaProperty.Register<TextInputForm, bool>(nameof(PropIsShowError));

        private const char PasswordMask = '•';
        private const string EyeOnUri = "avares://MELRAVAN.Avalonia/Resources/imgs/ic_password_eye_on.png";
        private const string EyeOffUri = "avares://MELRAVAN.Avalonia/Resources/imgs/ic_password_eye_off.png";

        /// <summary>
        /// The focus and error brushes are static, so every instance shares them.
        /// </summary>
        private static readonly IBrush BorderFocus = new SolidColorBrush(
            Color.FromRgb(0x00, 0x6F, 0xFF), 1);
        private static readonly IBrush BorderError = new SolidColorBrush(
            Color.FromRgb(0xF0, 0x3A, 0x3E), 1);

        /// <summary>
        /// Keyed by asset URI. A failed load stores null, so it is not retried and the eye image
        /// stays empty for that URI.
        /// </summary>
        private static readonly ConcurrentDictionary<string, IImage?> _iconCache = new();

        private TextBox? _tbInput;
        private TextBlock? _tbHint;
        private TextBlock? _tbUnit;
        private TextBlock? _tbTips;
        private Border? _bdRoot;
        private CheckBox? _cbEye;
        private Image? _imgIcon;
        private Image? _imgEye;

        public string PropText
        {
            get => GetValue(PropTextProperty);
            set => SetValue(PropTextProperty, value);
        }

        public string? PropHintText
        {
            get => GetValue(PropHintTextProperty);
            set => SetValue(PropHintTextProperty, value);
        }

        public string? PropUnitText
        {
            get => GetValue(PropUnitTextProperty);
            set => SetValue(PropUnitTextProperty, value);
        }

        public string? PropTipsText
        {
            get => GetValue(PropTipsTextProperty);
            set => SetValue(PropTipsTextProperty, value);
        }

        public IImage? PropImageSource
        {
            get => GetValue(PropImageSourceProperty);
            set => SetValue(PropImageSourceProperty, value);
        }

        public bool PropIsReadOnly
        {
            get => GetValue(PropIsReadOnlyProperty);
            set => SetValue(PropIsReadOnlyProperty, value);
        }

        public bool PropIsNeedHidden
        {
            get => GetValue(PropIsNeedHiddenProperty);
            set => SetValue(PropIsNeedHiddenProperty, value);
        }

        public bool PropIsShowHidden
        {
            get => GetValue(PropIsShowHiddenProperty);
            set => SetValue(PropIsShowHiddenProperty, value);
        }

        public bool PropIsShowError
        {
            get => GetValue(PropIsShowErrorProperty);
            set => SetValue(PropIsShowErrorProperty, value);
        }

        /// <summary>
        /// Called after every TextBox text change with the current text, which is never null, once
        /// PropText has been synced.
        /// </summary>
        public Action<string>? OnTextChanged { get; set; }

        /// <summary>
        /// Called when Enter is pressed in the TextBox.
        /// </summary>
        public Action? OnKeyEnterDown { get; set; }

        public TextInputForm()
        {
            // The markup must be loaded before the FindControl lookups, or every child field would
            // be null.
            AvaloniaXamlLoader.Load(this);

            _bdRoot = this.FindControl<Border>("bdRoot");
            _tbInput = this.FindControl<TextBox>("tbInput");
            _tbHint = this.FindControl<TextBlock>("tbHint");
            _tbUnit = this.FindControl<TextBlock>("tbUnit");
            _tbTips = this.FindControl<TextBlock>("tbTips");
            _cbEye = this.FindControl<CheckBox>("cbEye");
            _imgIcon = this.FindControl<Image>("imgIcon");
            _imgEye = this.FindControl<Image>("imgEye");

            // Applies the initial property values once. PropText is not applied here, so the
            // hint's visibility comes from ApplyHint. Values set later arrive through
            // OnPropertyChanged.
            ApplyHint();
            ApplyUnit();
            ApplyIcon();
            ApplyReadOnly();
            ApplyHiddenMode();
            ApplyErrorState();
            ApplyTipsVisibility();
        }

        private static IImage? LoadIcon(string uri)
        {
            // GetOrAdd stores one value per URI, though the factory may run more than once under
            // concurrent first calls.
            return _iconCache.GetOrAdd(uri, u =>
            {
                try
                {
                    using Stream stream = AssetLoader.Open(new Uri(u));
                    return new Bitmap(stream);
                }
                catch (Exception ex)
                {
                    // Logs and returns null, so the eye image source becomes null instead of
                    // throwing.
                    Logger.Warn($"TextInputForm: failed to load '{u}' -> {ex.GetType().Name}: {ex.Message}", "[COMMON]");
                    return null;
                }
            });
        }

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);

            // Each branch returns after it handles its property. Only the error flag runs two
            // methods, because tip visibility also depends on it.
            if (change.Property == PropTextProperty)
            {
                ApplyText();
                return;
            }
            if (change.Property == PropHintTextProperty)
            {
                ApplyHint();
                return;
            }
            if (change.Property == PropUnitTextProperty)
            {
                ApplyUnit();
                return;
            }
            if (change.Property == PropTipsTextProperty)
            {
                ApplyTipsVisibility();
                return;
            }
            if (change.Property == PropImageSourceProperty)
            {
                ApplyIcon();
                return;
            }

            if (change.Property == PropIsReadOnlyProperty)
            {
                ApplyReadOnly();
                return;
            }
            // Both flags feed the same masking state, so either one changing recomputes it.
            if (change.Property == PropIsNeedHiddenProperty || change.Property == PropIsShowHiddenProperty)
            {
                ApplyHiddenMode();
                return;
            }
            if (change.Property == PropIsShowErrorProperty)
            {
                ApplyErrorState();
                ApplyTipsVisibility();
            }
        }

        private void ApplyText()
        {
            if (_tbInput == null)
            {
                return;
            }
            // Skips writing back text that came from the TextBox itself, which breaks the TextBox
            // to PropText to TextBox loop.
            if (_tbInput.Text != PropText)
            {
                _tbInput.Text = PropText;
            }
            ApplyHintVisibility();
        }

        private void ApplyHint()
        {
            if (_tbHint != null)
            {
                _tbHint.Text = PropHintText;
            }
            ApplyHintVisibility();
        }

        private void ApplyHintVisibility()
        {
            if (_tbHint == null)
            {
                return;
            }
            // Reads the TextBox's own text rather than PropText, so the hint shows only while the
            // box is empty or null.
            _tbHint.IsVisible = string.IsNullOrEmpty(_tbInput?.Text);
        }

        private void ApplyUnit()
        {
            if (_tbUnit == null)
            {
                return;
            }
            _tbUnit.Text = PropUnitText;
            // Null or empty unit text hides the label completely.
            _tbUnit.IsVisible = !string.IsNullOrEmpty(PropUnitText);
        }

        private void ApplyIcon()
        {
            if (_imgIcon == null)
            {
                return;
            }
            _imgIcon.Source = PropImageSource;
            // The icon takes no space when no image is set.
            _imgIcon.IsVisible = PropImageSource != null;
        }

        private void ApplyReadOnly()
        {
            if (_tbInput == null)
            {
                return;
            }
            _tbInput.IsReadOnly = PropIsReadOnly;
        }

        private void ApplyHiddenMode()
        {
            // All three controls are required, since masking, the check state and the eye image
            // are updated together.
            if (_tbInput == null || _cbEye == null || _imgEye == null)
            {
                return;
            }
            _cbEye.IsVisible = PropIsNeedHidden;
            if (PropIsNeedHidden)
            {
                // A default char of '\0' turns masking off. For example, NeedHidden true with
                // ShowHidden false gives a '•' mask, an unchecked box and the eye-off icon.
                _tbInput.PasswordChar = PropIsShowHidden ? default : PasswordMask;
                _cbEye.IsChecked = PropIsShowHidden;
                _imgEye.Source = LoadIcon(PropIsShowHidden ? EyeOnUri : EyeOffUri);
            }
            else
            {
                // Masking is cleared whatever PropIsShowHidden holds, and the eye box is already
                // hidden.
                _tbInput.PasswordChar = default;
            }
        }

        private void ApplyErrorState()
        {
            if (_bdRoot == null)
            {
                return;
            }
            // Precedence is error, then focus, then none, so a focused field with an error still
            // shows the red border.
            if (PropIsShowError)
            {
                _bdRoot.BorderThickness = new Thickness(1);
                _bdRoot.BorderBrush = BorderError;
                return;
            }
            // Uses the inner TextBox's focus. OnTextBoxFocusChange calls this method again
            // whenever focus moves.
            if (_tbInput?.IsFocused == true)
            {
                _bdRoot.BorderThickness = new Thickness(1);
                _bdRoot.BorderBrush = BorderFocus;
                return;
            }
            // With no error and no focus, the border has zero thickness and a transparent brush.
            _bdRoot.BorderThickness = new Thickness();
            _bdRoot.BorderBrush = Brushes.Transparent;
        }

        private void ApplyTipsVisibility()
        {
            if (_tbTips == null)
            {
                return;
            }
            _tbTips.Text = PropTipsText;
            // Tips appear only when the error flag is true and the tip text is non-empty. The text
            // is updated even while hidden.
            _tbTips.IsVisible = PropIsShowError && !string.IsNullOrEmpty(PropTipsText);
        }

        private void OnTextBoxTextChanged(object? sender, TextChangedEventArgs e)
        {
            if (_tbInput == null)
            {
                return;
            }
            // Null is treated as empty so PropText never becomes null from user input.
            var text = _tbInput.Text ?? string.Empty;
            // Setting PropText triggers ApplyText, which finds matching text and only refreshes
            // the hint. The guard avoids even that when nothing changed.
            if (PropText != text)
            {
                PropText = text;
            }
            ApplyHintVisibility();
            OnTextChanged?.Invoke(text);
        }

        private void OnTextBoxKeyDown(object? sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Marking the event handled stops Enter from being routed further.
                e.Handled = true;
                OnKeyEnterDown?.Invoke();
            }
        }

        private void OnTextBoxFocusChange(object? sender, RoutedEventArgs e)
        {
            // Recomputes the border whenever the TextBox gains or loses focus, unless an error
            // takes precedence.
            ApplyErrorState();
        }

        private void OnEyeClick(object? sender, RoutedEventArgs e)
        {
            if (_cbEye == null)
            {
                return;
            }
            // An indeterminate (null) check state counts as masked. Setting the property runs
            // ApplyHiddenMode, which updates the mask and the eye icon.
            PropIsShowHidden = _cbEye.IsChecked ?? false;
            // Returns focus to the TextBox after the eye box is clicked.
            _tbInput?.Focus();
        }
    }
}
