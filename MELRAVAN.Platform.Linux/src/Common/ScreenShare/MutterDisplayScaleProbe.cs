using log4net;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Tmds.DBus.Protocol;

namespace MELRAVAN.Platform.Linux.Common.ScreenShare
{
    /// <summary>
    /// Reads the desktop's logical monitor scales straight off mutter's DisplayConfig
    /// GetCurrentState. A malformed answer or an unreachable mutter both fall back to false -
    /// assume integral scales - so a box that fails the query cannot be worse off than one
    /// that never asked.
    /// </summary>
    internal static class MutterDisplayScaleProbe
    {
        private static readonly ILog Log = LogManager.GetLogger("screen-share", "screen-share");

        private const string Service = "org.gnome.Mutter.DisplayConfig";
        private const string ObjectPath = "/org/gnome/Mutter/DisplayConfig";
        private const string Interface = "org.gnome.Mutter.DisplayConfig";
        private const string GetCurrentState = "GetCurrentState";

        /// <summary>Margin under which a measured scale is treated as integral: the comparison has
        /// to tolerate float representation rather than compare equality.</summary>
        private const double IntegralScaleTolerance = 0.001;

        /// <summary>
        /// For example, 1.25 and 1.5 count as fractional, while 2.0004 counts as integral because
        /// it is within 0.001 of 2.
        /// </summary>
        internal static bool IsFractionalScale(double scale) => Math.Abs(scale - Math.Round(scale)) > IntegralScaleTolerance;

        /// <summary>True when any active logical monitor is fractionally scaled.</summary>
        internal static async Task<bool> HasFractionalScaleAsync(Connection connection, CancellationToken cancellationToken)
        {
            try
            {
                // The writer is disposed as soon as the message is built, even when building it
                // throws. The message buffer lives on past the writer.
                MessageWriter writer = connection.GetMessageWriter();
                MessageBuffer message;
                try
                {
                    writer.WriteMethodCallHeader(
                        destination: Service,
                        path: ObjectPath,
                        @interface: Interface,
                        member: GetCurrentState);
                    message = writer.CreateMessage();
                }
                finally
                {
                    writer.Dispose();
                }

                // Cancellation is checked once before the call and is not passed to
                // CallMethodAsync.
                cancellationToken.ThrowIfCancellationRequested();
                // The reply shape is read field by field. If the layout mutter returns differs
                // from it, the reader throws, and the general catch below turns that into false.
                List<double> scales = await connection.CallMethodAsync(message, (Message m, object _) => ReadLogicalMonitorScales(m)).ConfigureAwait(false);
                // No logical monitors at all gives false.
                bool fractional = scales.Exists(IsFractionalScale);
                Log.Info($"[SCREENSHARE] Logical monitor scales from mutter: {(scales.Count == 0 ? "<none read>" : string.Join(", ", scales.ConvertAll(scale => scale.ToString("0.####", CultureInfo.InvariantCulture))))} - fractional={fractional}");
                return fractional;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so that it is not mistaken for a failed query and does
                // not degrade to false.
                throw;
            }
            catch (Exception ex)
            {
                // Either no mutter DisplayConfig at all (a non-GNOME desktop) or a reply shape
                // this reader does not expect: degrade rather than failing the share.
                Log.Info($"[SCREENSHARE] Could not read the monitor layout from mutter ({ex.Message}); assuming no fractional scaling, so the cursor stays embedded in the capture");
                return false;
            }
        }

        private static List<double> ReadLogicalMonitorScales(Message message)
        {
            Reader reader = message.GetBodyReader();

            // The fields must be read in exact signature order. Skipping any one of them would
            // misalign every read that follows.
            reader.ReadUInt32();         // serial

            // Monitors
            ArrayEnd monitorsEnd = reader.ReadArrayStart(DBusType.Struct);
            while (reader.HasNext(monitorsEnd))
            {
                reader.ReadString();     // connector
                reader.ReadString();     // vendor
                reader.ReadString();     // product
                reader.ReadString();     // serial
                ArrayEnd modesEnd = reader.ReadArrayStart(DBusType.Struct);
                while (reader.HasNext(modesEnd))
                {
                    reader.ReadString();     // mode id
                    reader.ReadInt32();      // width
                    reader.ReadInt32();      // height
                    reader.ReadDouble();     // refresh rate
                    reader.ReadDouble();     // preferred scale
                    // The list of supported scales is read and discarded, because only the logical
                    // monitors' scales are used.
                    ArrayEnd supportedEnd = reader.ReadArrayStart(DBusType.Double);
                    while (reader.HasNext(supportedEnd))
                    {
                        reader.ReadDouble();
                    }
                    SkipVardict(ref reader);
                }
                SkipVardict(ref reader);
            }

            // LogicalMonitors (iiduba(ssss)a{sv})
            var scales = new List<double>();
            // Only the logical monitors' scales are collected; the per-mode preferred scales above
            // are skipped.
            ArrayEnd logicalMonitorsEnd = reader.ReadArrayStart(DBusType.Struct);
            while (reader.HasNext(logicalMonitorsEnd))
            {
                reader.ReadInt32();          // x
                reader.ReadInt32();          // y
                scales.Add(reader.ReadDouble()); // scale
                reader.ReadUInt32();         // transform
                reader.ReadBool();           // is primary
                ArrayEnd ownedMonitorsEnd = reader.ReadArrayStart(DBusType.Struct);
                while (reader.HasNext(ownedMonitorsEnd))
                {
                    reader.ReadString();
                    reader.ReadString();
                    reader.ReadString();
                    reader.ReadString();
                }
                SkipVardict(ref reader);
            }

            return scales;
        }

        /// <summary>
        /// An a{sv} dictionary is skipped entry by entry, and each value is read as a variant
        /// whatever its type.
        /// </summary>
        private static void SkipVardict(ref Reader reader)
        {
            ArrayEnd end = reader.ReadArrayStart(DBusType.Struct);
            while (reader.HasNext(end))
            {
                reader.ReadString();
                reader.ReadVariantValue();
            }
        }
    }
}
