/*
 * Display snapshot that ImportCredStats.ToItem builds. Times are preformatted strings ending in
 * "s", except DecryptTime, which stays raw seconds as a double.
 */
using System;
using System.Collections.Generic;

namespace MELRAVAN.Common.ConsoleConnection;

public class ImportCredStatsItem
{
  public string Name { get; set; }

  public DateTime Date { get; set; }

  public string TotalTime { get; set; }

  public bool IsLan { get; set; }

  public bool IsRemoteCloud { get; set; }

  public string ImportWay { get; set; }

  public List<DetailItem> Details { get; set; }

  public double DecryptTime { get; set; }

  public class DetailItem
  {
    public string Action { get; set; }

    public string Time { get; set; }
  }
}
