/*
 * One UNAS site in the tray list. At construction it builds a drive row for each drive entry with
 * a non-empty id and combines their Enabled values into a three-state check. The drive list stays
 * fixed for the row's lifetime. Site-wide toggles go through the manager, and the root view model
 * later calls the Notify methods to refresh this row and its drives.
 */
using System.ComponentModel;
using Identity.Net.Mvvm;
using MELRAVAN.Feature.Unas;

namespace MELRAVAN.ViewModel;

/// <summary>
/// File Access 中的 Site 父行(基于 <see cref="UnasSite"/>,
/// 标题文本直取 <see cref="UnasSite.SiteName"/>,无映射表兜底)。
/// </summary>
internal sealed class TrayUnasParentRowVm : BaseCommand, IDisposable
{
    private readonly UnasSite _site;
    private readonly UnasManager _manager;
    private IReadOnlyList<TrayUnasDriveRowVm> _drives;

    public TrayUnasParentRowVm(UnasSite site, UnasManager manager)
    {
        _site = site;
        _manager = manager;

        var list = new List<TrayUnasDriveRowVm>();
        foreach (var entry in site.AllDriveEntries())
        {
            // Entries without an id are skipped because drive rows find their drive by id.
            if (entry == null || string.IsNullOrEmpty(entry.Id)) continue;
            list.Add(new TrayUnasDriveRowVm(site, entry.Id, manager));
        }

        _drives = list;
    }

    /// <summary>Site 标识(驱动器集合作用域)。</summary>
    public string SiteId => _site.SiteId;

    /// <summary>行展示名;直取服务端 <see cref="UnasSite.SiteName"/>。</summary>
    public string SiteName => _site.SiteName;

    /// <summary>首条 IP;无 IP 时为空串。</summary>
    public string DisplayIp => _site.Ips.FirstOrDefault() ?? string.Empty;

    /// <summary>按计算器得出的 Site 健康态。</summary>
    public DriveSiteHealthState HealthState => DriveSiteHealthCalculator.Compute(_site);

    /// <summary>该 Site 下的驱动器只读视图。</summary>
    public IReadOnlyList<TrayUnasDriveRowVm> Drives => _drives;

    /// <summary>
    /// true=全部已启用;
    /// null=部分启用;
    /// false=无驱动器或全部未启用。
    /// </summary>
    public bool? TriState
    {
        get
        {
            if (_drives.Count == 0)
                return false;
            // Counts enabled drives: e.g. 2 of 3 gives null (partial), 3 of 3 gives true, 0 of 3
            // gives false.
            var all = _drives.Count(d => d.Enabled);
            if (all == 0)
                return false;
            if (all == _drives.Count)
                return true;
            return null;
        }
    }

    /// <summary>非 false 态(全部或部分启用)时显示勾选图标。</summary>
    public bool ShowCheckIcon => TriState is not false;

    /// <summary>整 Site 开关:全部启用时关闭,否则全部启用。</summary>
    public async Task TogglePerSite()
    {
        // A partial state (null) reads as false, so a mixed site is fully enabled; only an
        // all-enabled site is turned off.
        var target = !TriState.GetValueOrDefault();
        await _manager.SetSiteAutoIntegrateEnabled(_site.SiteId, target);
    }

    /// <summary>启用状态变更后触发父行与子行重新聚合。</summary>
    internal void NotifyAutoIntegrateChanged()
    {
        // Raises this row's aggregates, then each drive's Enabled-related properties, since both
        // read the same persisted drive flags.
        OnPropertyChanged(new PropertyChangedEventArgs(nameof(TriState)));
        OnPropertyChanged(new PropertyChangedEventArgs(nameof(ShowCheckIcon)));
        foreach (var drive in _drives)
        {
            drive.NotifyEnabledChanged();
        }
    }

    /// <summary>Site 级挂载变化后驱动子行刷新驱动器号。</summary>
    internal void NotifyMountsRefreshed()
    {
        foreach (var drive in _drives)
        {
            drive.NotifyMountedLetterChanged();
        }
    }

    public void Dispose()
    {
        foreach (var drive in _drives)
        {
            drive?.Dispose();
        }
    }
}
