/*
 * UI-level contracts: banner variants, parameterless refresh actions for each resource, a tray
 * file-access view model and screen-share view states.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;

namespace MELRAVAN.ViewModel;

public enum BannerVariant
{
    None = 0,
    Starting = 1,
    Active = 2,
    Ended = 3,
    Interrupted = 4,
    Expired = 5,
}

internal interface IResourceRefreshActions
{
    void CheckDisconnect();

    void RefreshUserToken();

    void RefreshVpn();

    void RefreshSmb();

    void RefreshLanReachability();

    void RefreshMdm();

    void RefreshInspection();

    void RefreshWiredAuth();
}

/// <summary>
/// Combines change notification with disposal; ToggleMountAll is async while Rebuild is not, and
/// Sites is exposed only as object.
/// </summary>
internal interface ITrayFileAccessVm : INotifyPropertyChanged, IDisposable
{
    bool IsMountAllChecked { get; }

    string MountAllDrivesCountText { get; }

    IReadOnlyList<object> Sites { get; }

    Task ToggleMountAll();

    void Rebuild();
}

public enum ScreenShareViewState
{
    Hidden = 0,
    PendingRequest = 1,
    Sharing = 2,
}
