/*
 * Contracts for capturing and sending a shared screen. A capture pipeline, made by its factory,
 * raises events for encoded frames, stop causes, frame-flow changes and missing content. A peer
 * connection, made from ICE servers, carries SDP, ICE candidates, video access units, and
 * control-channel text and bytes.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using SIPSorcery.Net;

namespace MELRAVAN.Common.ScreenShare;

/// <summary>
/// The values are fixed explicitly, so reordering members does not change their stored or compared
/// integers.
/// </summary>
internal enum ScreenCaptureStopCause
{
    SourceGone = 0,
    NoFrames = 1,
    Failure = 2,
}

internal enum ScreenShareConnectionState
{
    New = 0,
    Connecting = 1,
    Connected = 2,
    Disconnected = 3,
    Failed = 4,
    Closed = 5,
}

internal interface IScreenCapturePipeline : IDisposable
{
    event Action<byte[]> FrameEncoded;

    event EventHandler<ScreenCaptureStopCause> CaptureStopped;

    event EventHandler<bool> FrameFlowChanged;

    event EventHandler NoContent;

    /// <summary>
    /// Takes both the source and a starting tier; SetTier changes the tier later without
    /// restarting.
    /// </summary>
    Task<bool> StartAsync(ScreenShareSource source, QualityTierConfig initialTier);

    void SetTier(QualityTierConfig tier);

    void ForceKeyframe();

    void Stop();
}

internal interface IScreenCapturePipelineFactory
{
    IScreenCapturePipeline Create();
}

public interface IScreenCaptureService : IDisposable
{
    bool NeedsCpuReadback { get; set; }

    bool IsCapturing { get; }

    event EventHandler<FrameArrivedEventArgs> FrameArrived;

    event EventHandler CaptureStopped;

    Task<bool> StartAsync();

    void Stop();

    void SetTargetFps(int fps);
}

internal interface IScreenSharePeerConnection : IDisposable
{
    event Action<string> LocalDescriptionReady;

    event Action<ScreenShareIceCandidate> LocalIceCandidate;

    event Action<ScreenShareConnectionState> ConnectionStateChanged;

    event Action KeyframeRequested;

    event Action<string> ControlMessageReceived;

    event Action ControlChannelOpened;

    event Action<byte[]> ControlInputMessageReceived;

    event Action ControlInputChannelClosed;

    bool IsControlInputOpen { get; }

    /// <summary>
    /// Takes the remote offer and any candidates already known; candidates that arrive later go
    /// through AddRemoteIceCandidate.
    /// </summary>
    Task StartAsync(string remoteOffer, IReadOnlyList<ScreenShareIceCandidate> remoteCandidates);

    void SetRemoteAnswer(string sdp);

    void AddRemoteIceCandidate(ScreenShareIceCandidate candidate);

    void SendVideoFrame(byte[] h264AccessUnit, uint rtpDurationTicks);

    void SendControlText(string message);
}

internal interface IScreenSharePeerConnectionFactory
{
    /// <summary>
    /// ICE servers are passed only here, so the server list is fixed when the connection is
    /// created.
    /// </summary>
    IScreenSharePeerConnection Create(RTCIceServer[] iceServers);
}
