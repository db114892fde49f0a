/*
 * Carries one viewer feedback report with six numeric metrics; FromJson copies each from its
 * camelCase JSON property.
 */
using System;
using Newtonsoft.Json.Linq;

namespace MELRAVAN.Common.ScreenShare
{
    public class ViewerFeedbackEventArgs : EventArgs
    {
        public double MeasuredFps { get; set; }
        public double ExpectedFps { get; set; }
        public int DecodeQueueSize { get; set; }
        public double AvgInterFrameMs { get; set; }
        public double Jitter { get; set; }
        public double PacketLossPct { get; set; }

        /// <summary>
        /// JObject.Value returns the type's default when a key is absent, so a missing field reads
        /// as 0 rather than throwing.
        /// </summary>
        public static ViewerFeedbackEventArgs FromJson(JObject json) =>
            new ViewerFeedbackEventArgs
            {
                MeasuredFps = json.Value<double>("measuredFps"),
                ExpectedFps = json.Value<double>("expectedFps"),
                DecodeQueueSize = json.Value<int>("decodeQueueSize"),
                AvgInterFrameMs = json.Value<double>("avgInterFrameMs"),
                Jitter = json.Value<double>("jitter"),
                PacketLossPct = json.Value<double>("packetLossPct"),
            };
    }
}
