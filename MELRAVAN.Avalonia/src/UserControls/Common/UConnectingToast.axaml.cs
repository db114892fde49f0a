using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Immutable;
using Avalonia.Platform;
using Identity.Net;
using MELRAVAN.Common;
using MELRAVAN.Common.Json;

namespace MELRAVAN.Avalonia.View.UserControls.Common;

/// <summary>The two looks of the connecting toast.</summary>
public enum UConnectingToastState
{
    Connecting,
    Connected,
}

/// <summary>
/// Toast shown over the dashboard while a site's credential loads: the directory's icon and
/// name with a progress bar while connecting, then a check mark and "Connected".
/// </summary>
public partial class UConnectingToast : UserControl
{
    public static readonly StyledProperty<UConnectingToastState> StateProperty =
        AvaloniaProperty.Register<UConnectingToast, UConnectingToastState>(nameof(State));

    public UConnectingToastState State
    {
        get => GetValue(StateProperty);
        set => SetValue(StateProperty, value);
    }

    public UConnectingToast()
    {
        InitializeComponent();
    }
}

/// <summary>
/// Shared converters for UConnectingToast. The toast state and the directory type
/// drive its icon, text, text foreground and progress visibility.
/// </summary>
internal static class UConnectingToastConverters
{
    private const string AssetsBase = "avares://MELRAVAN.Avalonia/Resources/imgs/";

    /// <summary>
    /// Opens and decodes a bitmap asset. Returns null on missing resource or decode
    /// failure — the binding survives a stale UI state where a referenced asset no
    /// longer exists. Results are cached by URI so repeated binding re-evaluation
    /// doesn't re-decode.
    /// </summary>
    private static IImage? LoadBitmap(string avaresUri)
    {
        // GetOrAdd may run the factory more than once under concurrent first loads, but only one
        // result is stored per URI, so callers still share a single bitmap.
        return _bitmapCache.GetOrAdd(avaresUri, static uri =>
        {
            try
            {
                using Stream stream = AssetLoader.Open(new Uri(uri));
                return new Bitmap(stream);
            }
            catch (Exception ex)
            {
                Logger.Warn($"UConnectingToastConverters.LoadBitmap '{uri}' -> {ex.GetType().Name}: {ex.Message}", "[COMMON]");
                // A failed load stores null in the cache, so a missing or broken asset is logged
                // once and not retried for the life of the process.
                return null;
            }
        });
    }

    /// <summary>
    /// Pick the IDP icon PNG name. Falls back to the generic fingerprint when we don't have a
    /// dedicated asset for a given IDP.
    /// </summary>
    private static string IdpToIconAsset(DirectoryType idp) => idp switch
    {
        DirectoryType.MicrosoftEntra         => "ic_ms_entra_id.png",
        DirectoryType.MicrosoftEntraOneClick => "ic_ms_entra_id.png",
        DirectoryType.MicrosoftAD            => "ic_microsoft.png",
        DirectoryType.GoogleWorkspace           => "ic_google.png",
        DirectoryType.LDAP                      => "ic_ldap.png",
        DirectoryType.JumpCloud                 => "ic_jumpcloud.png",
        _                                       => "ic_fingerprint.png",
    };

    /// <summary>
    /// Human-readable directory-provider name for display in the toast.
    /// </summary>
    private static string IdpToDisplayName(DirectoryType idp) => idp switch
    {
        DirectoryType.MicrosoftEntra         => "Microsoft Entra",
        DirectoryType.MicrosoftEntraOneClick => "Microsoft Entra",
        DirectoryType.MicrosoftAD            => "Active Directory",
        DirectoryType.GoogleWorkspace           => "Google Workspace",
        DirectoryType.LDAP                      => "LDAP",
        DirectoryType.JumpCloud                 => "JumpCloud LDAP",
        _                                       => "Identity",
    };

    /// <summary>
    /// Connecting text is dark while in progress; once connected the text is dimmed to grey.
    /// </summary>
    private static readonly IBrush ConnectingForeground
        = new ImmutableSolidColorBrush(Color.FromRgb(33, 36, 39));   // #212427

    private static readonly IBrush ConnectedForeground
        = new ImmutableSolidColorBrush(Color.FromRgb(128, 136, 147));  // #808893

    public static readonly IMultiValueConverter StateAndIdpToIconSource =
        new FuncMultiValueConverter<object, IImage?>(values =>
        {
            var arr = values.ToArray();
            // Only the Connected state swaps the icon for the checkmark; any other or unset state
            // shows the directory icon.
            string asset = arr.FirstOrDefault() is UConnectingToastState s && s == UConnectingToastState.Connected
                ? "ic_checkmark.png"
                : IdpToIconAsset(arr.Skip(1).FirstOrDefault() is DirectoryType d ? d : DirectoryType.None);
            return LoadBitmap(AssetsBase + asset);
        });

    public static readonly IMultiValueConverter StateAndIdpToText =
        new FuncMultiValueConverter<object, string>(values =>
        {
            var arr = values.ToArray();
            if (arr.FirstOrDefault() is UConnectingToastState s && s == UConnectingToastState.Connected)
            {
                // Falls back to English text when the resource key has no string.
                return Resource.GetString("common.connected") ?? "Connected";
            }
            // A missing or wrong-typed directory value becomes None, which shows the generic
            // "Identity" name.
            var idp = arr.Skip(1).FirstOrDefault() is DirectoryType d ? d : DirectoryType.None;
            return IdpToDisplayName(idp);
        });

    public static readonly IValueConverter StateToTextForeground =
        new FuncValueConverter<UConnectingToastState, IBrush>(s =>
            s == UConnectingToastState.Connected ? ConnectedForeground : ConnectingForeground);

    /// <summary>
    /// The progress indicator shows only while Connecting.
    /// </summary>
    public static readonly IValueConverter StateConnectingVisible =
        new FuncValueConverter<UConnectingToastState, bool>(s => s == UConnectingToastState.Connecting);

    /// <summary>
    /// Maps a busy flag to the toast state: true is Connecting, false is Connected, so there is no
    /// third state.
    /// </summary>
    public static readonly IValueConverter LoadingToState =
        new FuncValueConverter<bool, UConnectingToastState>(loading =>
            loading ? UConnectingToastState.Connecting : UConnectingToastState.Connected);

    // Cache loaded bitmaps per URI so XAML bindings don't re-decode the same PNG on every
    // property change.
    private static readonly ConcurrentDictionary<string, IImage> _bitmapCache
        = new ConcurrentDictionary<string, IImage>();
}
