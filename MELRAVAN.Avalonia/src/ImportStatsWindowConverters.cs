/*
 * Wraps two formatting helpers as Avalonia value converters, so bindings can show a date and a
 * seconds value as text.
 */
using Avalonia.Data.Converters;
using System;

namespace MELRAVAN.Avalonia.View
{
    internal static class ImportStatsWindowConverters
    {
        internal static string FormatDate(DateTime d) => d.ToString("MMM d, yyyy 'at' HH:mm");
        /// <summary>
        /// Zero gives empty text rather than "0.000s"; 1.23456 gives "1.235s".
        /// </summary>
        internal static string FormatDecryptTime(double t) => t == 0 ? string.Empty : $"{t:F3}s";
        public static readonly IValueConverter DateToDisplay = new FuncValueConverter<DateTime, string>(FormatDate);
        public static readonly IValueConverter DecryptTimeToDisplay = new FuncValueConverter<double, string>(FormatDecryptTime);
    }
}
