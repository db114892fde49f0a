/*
 * Times the phases of a credential import and turns them into a display item. RemoteConnectStats
 * starts its clock when it is constructed. Each of its End calls measures from the timestamp saved
 * by the previous step, so the steps must run in order: fetch config, then MQTT, then RTC.
 * ImportCredStats keeps separate start/end pairs for each phase. ToItem picks the import way and
 * the detail rows from the IsIdp, IsRemoteCloud and IsLan flags.
 */
using System;
using System.Collections.Generic;
using Identity.Net.Time;

namespace MELRAVAN.Common.ConsoleConnection
{
  public class RemoteConnectStats
  {
    public double FetchConfigTime { get; set; }

    public double ConnectMqttTime { get; set; }

    public double ConnectRtcTime { get; set; }

    /// <summary>
    /// Raw timestamps from TimeHelper.GetTimestamp; only the derived durations are public.
    /// </summary>
    private long _startConnectTicks { get; set; }

    private long _endFetchConfigTicks { get; set; }

    private long _endConnectMqttTicks { get; set; }

    private long _endConnectRtcTicks { get; set; }

    /// <summary>
    /// Construction marks the start of the fetch-config phase, so create the object right before
    /// fetching.
    /// </summary>
    public RemoteConnectStats()
    {
      _startConnectTicks = TimeHelper.GetTimestamp();
    }

    public void EndFetchConfig()
    {
      _endFetchConfigTicks = TimeHelper.GetTimestamp();
      FetchConfigTime = TimeHelper.GetDurationDouble(_startConnectTicks, _endFetchConfigTicks);
    }

    public void EndConnectMqtt()
    {
      _endConnectMqttTicks = TimeHelper.GetTimestamp();
      // The MQTT phase starts where fetch-config ended, so EndFetchConfig must run first;
      // otherwise this measures from a timestamp still at 0.
      ConnectMqttTime = TimeHelper.GetDurationDouble(_endFetchConfigTicks, _endConnectMqttTicks);
    }

    public void EndConnectRtc()
    {
      _endConnectRtcTicks = TimeHelper.GetTimestamp();
      ConnectRtcTime = TimeHelper.GetDurationDouble(_endConnectMqttTicks, _endConnectRtcTicks);
    }

    /// <summary>
    /// Sums the three phase durations, for example 0.5 + 1.2 + 0.8 = 2.5.
    /// </summary>
    public double GetTotal()
    {
      return FetchConfigTime + ConnectMqttTime + ConnectRtcTime;
    }
  }

  public class ImportCredStats
  {
    public string ConsoleName { get; set; }

    public DateTime Date { get; set; }

    public double TotalTime { get; set; }

    /// <summary>
    /// Defaults to true, so a new instance reports the "lan" way until a flag changes it.
    /// </summary>
    public bool IsLan { get; set; } = true;

    public bool IsRemoteCloud { get; set; }

    public bool IsIdp { get; set; }

    public double CheckLanTime { get; set; }

    public double DownloadCredTime { get; set; }

    public double RemoteConnectTime { get; set; }

    public RemoteConnectStats RemoteDetail { get; set; }

    public bool IsCsharpLib { get; set; } = true;

    public double DecryptTime { get; set; }

    private long _importStartTicks;

    private long _checkLanStartTicks;

    private long _downloadCredStartTicks;

    private long _remoteConnectStartTicks;

    private long _decryptTicks;

    public ImportCredStats()
    {
      Date = DateTime.Now;
    }

    // 1. Total
    public void StartImport() => _importStartTicks = TimeHelper.GetTimestamp();
    /// <summary>
    /// The one-argument GetDurationDouble measures from the stored start ticks to now; without
    /// StartImport the start is still 0.
    /// </summary>
    public void EndImport() => TotalTime = TimeHelper.GetDurationDouble(_importStartTicks);

    // 2. Check Lan
    public void StartCheckLan() => _checkLanStartTicks = TimeHelper.GetTimestamp();
    public void EndCheckLan() => CheckLanTime = TimeHelper.GetDurationDouble(_checkLanStartTicks);

    public void StartDownloadCred() => _downloadCredStartTicks = TimeHelper.GetTimestamp();

    // 3.1 local connect
    public void StartDownloadCredCloud() => _downloadCredStartTicks = TimeHelper.GetTimestamp();

    public void EndDownloadCred() => DownloadCredTime = TimeHelper.GetDurationDouble(_downloadCredStartTicks);

    // 3.2 remote connect
    public void StartRemoteConnect(bool isCsharpLib = true)
    {
      IsCsharpLib = isCsharpLib;
      _remoteConnectStartTicks = TimeHelper.GetTimestamp();
    }

    public void EndRemoteConnect()
    {
      RemoteConnectTime = TimeHelper.GetDurationDouble(_remoteConnectStartTicks);
    }

    public void StartDecryptCred() => _decryptTicks = TimeHelper.GetTimestamp();

    public void EndDecryptCred()
    {
      DecryptTime = TimeHelper.GetDurationDouble(_decryptTicks);
    }

    /// <summary>
    /// Overwrites any RemoteConnectTime from StartRemoteConnect/EndRemoteConnect with the sum of
    /// the detail phases, and forces IsCsharpLib to true; null stats gives 0.
    /// </summary>
    public void StatsRemoteConnect(RemoteConnectStats stats)
    {
      IsCsharpLib = true;
      RemoteDetail = stats;
      RemoteConnectTime = stats?.GetTotal() ?? 0;
    }

    /// <summary>
    /// ImportWay precedence is idp, then remote cloud, then lan, then webrtc: IsIdp and IsLan both
    /// true yields "idp". "N3" follows the current culture, e.g. 1234.5 becomes "1,234.500s" under
    /// en-US.
    /// </summary>
    public ImportCredStatsItem ToItem()
    {
      var item = new ImportCredStatsItem()
      {
        Name = ConsoleName ?? "Unknown Console",
        Date = this.Date,
        TotalTime = TotalTime.ToString("N3") + "s",
        IsLan = IsLan,
        IsRemoteCloud = IsRemoteCloud,
        Details = new List<ImportCredStatsItem.DetailItem>()
        {
          new()
          {
            Action = "Check If Under Console LAN",
            Time = CheckLanTime.ToString("N3") + "s",
          }
        },
        DecryptTime = DecryptTime,
        ImportWay = IsIdp ? "idp"
                : IsRemoteCloud ? "remote_cloud_guest_ucp4"
                : IsLan ? "lan" : "remote_webrtc",
      };
      // LAN and remote-cloud imports add only the download row. Other imports add the connect
      // total, its three phases, and then the download.
      if (item.IsLan || item.IsRemoteCloud)
      {
        item.Details.Add(new ImportCredStatsItem.DetailItem()
        {
          Action = "Download Credential",
          Time = DownloadCredTime.ToString("N3") + "s",
        });
      }
      else
      {
        item.Details.Add(new ImportCredStatsItem.DetailItem()
        {
          Action = $"Connect Console ({(IsCsharpLib ? "cs" : "cpp")})",
          Time = RemoteConnectTime.ToString("N3") + "s"
        });
        item.Details.Add(new ImportCredStatsItem.DetailItem()
        {
          Action = "Connect Console - Fetch Configuration",
          Time = RemoteDetail == null ? "" : RemoteDetail.FetchConfigTime.ToString("N3") + "s",
        });
        item.Details.Add(new ImportCredStatsItem.DetailItem()
        {
          Action = "Connect Console - MQTT",
          Time = RemoteDetail == null ? "" : RemoteDetail.ConnectMqttTime.ToString("N3") + "s",
        });
        item.Details.Add(new ImportCredStatsItem.DetailItem()
        {
          Action = "Connect Console - WebRTC Connection",
          Time = RemoteDetail == null ? "" : RemoteDetail.ConnectRtcTime.ToString("N3") + "s",
        });
        item.Details.Add(new ImportCredStatsItem.DetailItem()
        {
          Action = "Download Credential",
          Time = DownloadCredTime.ToString("N3") + "s",
        });
      }

      return item;
    }
  }
}
