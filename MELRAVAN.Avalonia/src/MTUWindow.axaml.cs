/*
 * A dialog that reads an MTU number from a text box, checks it with VpnMtu.IsValid and, if it
 * passes, sends it to PlatformServices.Vpn and then to OnApply before closing. The Apply button
 * and the Enter key both go through ApplyMtu. Invalid input turns the input border red and shows
 * the range tip, and any later edit clears that error state. Pressing the left button elsewhere on
 * the card drags the window.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Identity.Net;
using MELRAVAN.Common.Http;
using MELRAVAN.Common.Platform;
using MELRAVAN.Common.Vpn.Wireguard;

namespace MELRAVAN.Avalonia.View;

public partial class MTUWindow : Window
{
    /// <summary>
    /// These are looked up by name after the XAML loads and may be null, so every use checks them
    /// first.
    /// </summary>
    private TextBox? _tbMtu;
    private TextBlock? _tbHint;
    private TextBlock? _tbTips;
    private Border? _bdInput;

    private static readonly IBrush BorderNormal = new SolidColorBrush(Color.FromRgb(0, 111, 255), 1);
    private static readonly IBrush BorderError = new SolidColorBrush(Color.FromRgb(240, 58, 62), 1);

    /// <summary>
    /// Called with the accepted value after the VPN service has been given it and before the window
    /// closes.
    /// </summary>
    public Action<int>? OnApply { get; set; }

    public MTUWindow()
    {
        AvaloniaXamlLoader.Load(this);
        _tbMtu = this.FindControl<TextBox>("tbMtu");
        _tbHint = this.FindControl<TextBlock>("tbHint");
        _tbTips = this.FindControl<TextBlock>("tbTips");
        _bdInput = this.FindControl<Border>("bdInput");
        
        Opened += (_, _) =>
        {
            SetMinMtuText();
            // Focus is queued at Background priority, so it runs after the higher-priority work of
            // opening the window.
            Dispatcher.UIThread.Post(() =>
            {
                _tbMtu?.Focus();
            }, DispatcherPriority.Background);
        };
    }

    private void OnCardPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        var point = e.GetCurrentPoint(this);
        if (!point.Properties.IsLeftButtonPressed)
        {
            return;
        }
        
        if (e.Source is Visual source)
        {
            // Presses that start inside a button or text box are left to that control, so clicks
            // and text selection still work.
            if (FindAncestor<Button>(source) is not null ||
                FindAncestor<TextBox>(source) is not null)
            {
                return;
            }
        }

        BeginMoveDrag(e);
    }

    /// <summary>
    /// Checks the starting visual itself first, then each visual parent in turn, and returns null
    /// at the root.
    /// </summary>
    private static T? FindAncestor<T>(Visual from) where T : Visual
    {
        Visual? current = from;
        while (current is not null)
        {
            if (current is T match)
            {
                return match;
            }

            current = current.GetVisualParent();
        }
        return null;
    }

    private void OnCancelClick(object? sender, RoutedEventArgs e)
    {
        Close();
    }

    private void OnApplyClick(object? sender, RoutedEventArgs e)
    {
        e?.Handled = true;
        ApplyMtu();
    }

    private void OnLearnMoreClick(object? sender, RoutedEventArgs e)
    {
        e.Handled = true;
        PlatformServices.UrlLauncher?.Open(UrlController.GetWgMtuHelpDocUrl());
    }

    private void OnMtuTextChanged(object? sender, TextChangedEventArgs e)
    {
        ApplyErrorState(false);
        if (_tbHint is not null && _tbMtu is not null)
        {
            // The hint acts as a placeholder and is visible only while the box is empty.
            _tbHint.IsVisible = string.IsNullOrEmpty(_tbMtu.Text);
        }
    }

    private void OnMtuKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            ApplyMtu();
        }
    }

    private void ApplyMtu()
    {
        if (_tbMtu is null)
        {
            return;
        }
        // Empty or non-numeric text fails TryParse, so it takes the invalid path just like an
        // out-of-range number.
        if (int.TryParse(_tbMtu.Text, out var mtu) && VpnMtu.IsValid(mtu))
        {
            PlatformServices.Vpn?.SetWgMtu(mtu);
            OnApply?.Invoke(mtu);
            Close();
        }
        else
        {
            SetInvalidVisual();
        }
    }

    private void SetMinMtuText()
    {
        if (_tbHint is not null)
        {
            _tbHint.Text = $"{VpnMtu.GetMinMtu()} - {1420}";
        }

        if (_tbTips is not null)
        {
            const string fallback = "MTU values range from {0} to 1420 bytes.";
            // If the resource is missing, the built-in template is used, and the minimum MTU
            // replaces its {0}.
            var template = Resource.GetString("setting.vpn.mtu.range") ?? fallback;
            _tbTips.Text = string.Format(template, VpnMtu.GetMinMtu());
        }

        if (_tbHint is not null && _tbMtu is not null)
        {
            _tbHint.IsVisible = string.IsNullOrEmpty(_tbMtu.Text);
        }
    }

    private void SetInvalidVisual()
    {
        // Refreshes the range text before the tip is shown.
        SetMinMtuText();
        ApplyErrorState(true);
    }

    private void ApplyErrorState(bool isError)
    {
        if (_bdInput is not null)
        {
            _bdInput.BorderBrush = isError ? BorderError : BorderNormal;
        }

        if (_tbTips is not null)
        {
            _tbTips.IsVisible = isError;
        }
    }
}
