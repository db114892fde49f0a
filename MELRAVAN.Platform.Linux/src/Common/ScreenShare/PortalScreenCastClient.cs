using log4net;
using Tmds.DBus.Protocol;

namespace MELRAVAN.Platform.Linux.Common.ScreenShare;

/// <summary>
/// Drives the xdg-desktop-portal ScreenCast (and, when available, RemoteDesktop)
/// handshake over the session D-Bus:
///
///     CreateSession → [RemoteDesktop.SelectDevices] → ScreenCast.SelectSources
///        → Start → PipeWire node id
///
/// Policy:
///   - persist_mode 0: one grant per session, every time; no restore token is kept.
///   - Remote input rides the SAME portal session as capture.
///   - RemoteDesktop is optional and degrades cleanly to view-only: if
///     SelectDevices is refused or Start grants no input devices, the session
///     continues view-only. It must NEVER fail the capture itself.
///
/// Every portal call returns a request-handle object path whose response signal
/// (org.freedesktop.portal.Request.Response) carries the actual result. The
/// request handle is predictable from the handle token, so the signal receiver
/// is registered before the method call and there is no race.
/// </summary>
internal sealed class PortalScreenCastClient
{
    private static readonly ILog Log = LogManager.GetLogger("screen-share", "screen-share");

    /// <summary>
    /// How long the whole portal handshake may take before it is cancelled.
    /// </summary>
    private static readonly TimeSpan PortalTimeout = TimeSpan.FromSeconds(20);

    // KEYBOARD | POINTER
    private const uint DeviceTypesKeyboardAndPointer = 3;

    private const uint CursorModeHidden = 1;
    private const uint CursorModeEmbedded = 2;
    private const uint CursorModeMetadata = 4;

    private readonly bool _remoteDesktopSupported;
    private readonly bool _cursorCompositingSupported;
    private readonly uint? _cursorModeOverride;

    public PortalScreenCastClient(
        bool remoteDesktopSupported,
        bool cursorCompositingSupported = false,
        uint? cursorModeOverride = null)
    {
        _remoteDesktopSupported = remoteDesktopSupported;
        _cursorCompositingSupported = cursorCompositingSupported;
        _cursorModeOverride = cursorModeOverride;
    }

    /// <summary>
    /// Runs the full handshake. On success the returned session is already
    /// Start()ed and its PipeWire node id is valid.
    /// </summary>
    public async Task<PortalHandshakeResult> CreateAndStartAsync(
        CancellationToken cancellationToken)
    {
        // One linked source covers every portal step, so the user's time at the consent dialog
        // counts against the same 20 s budget as the bus calls.
        CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

        try
        {
            // Started inside the try so the source is disposed even if CancelAfter throws.
            timeout.CancelAfter(PortalTimeout);

            bool declined = false;
            Connection? connection = null;
            bool connectionAdopted = false;

            try
            {
                connection = new Connection(Address.Session
                    ?? throw new InvalidOperationException("No D-Bus session bus address"));
                await connection.ConnectAsync().ConfigureAwait(false);

                // Prefer RemoteDesktop (capture + input in one session) when the
                // caller supports it.
                bool joinedRemoteDesktop = _remoteDesktopSupported;
                string interfaceToUse = joinedRemoteDesktop
                    ? "org.freedesktop.portal.RemoteDesktop"
                    : "org.freedesktop.portal.ScreenCast";

                string? sessionHandle = await CreateSessionAsync(connection, interfaceToUse,
                    timeout.Token, () => declined = true).ConfigureAwait(false);

                if (sessionHandle == null)
                {
                    // declined is true only when the portal reported an explicit cancellation,
                    // which lets the caller tell a user refusal apart from an error.
                    return PortalHandshakeResult.Failed(declined);
                }

                // SelectDevices before SelectSources.
                if (joinedRemoteDesktop)
                {
                    bool devicesOk = await SelectDevicesAsync(connection, sessionHandle,
                        timeout.Token).ConfigureAwait(false);

                    if (!devicesOk)
                    {
                        // RemoteDesktop refused or unsupported - degrade, do not fail.
                        Log.Warn("[SCREENSHARE] Portal SelectDevices refused - continuing view-only");
                        // The portal closes a session whose SelectDevices was refused, so view-only
                        // goes on in a new session created on the ScreenCast interface.
                        joinedRemoteDesktop = false;
                        interfaceToUse = "org.freedesktop.portal.ScreenCast";
                        sessionHandle = await CreateSessionAsync(connection, interfaceToUse,
                            timeout.Token, () => declined = true).ConfigureAwait(false);
                        if (sessionHandle == null)
                        {
                            return PortalHandshakeResult.Failed(declined);
                        }
                    }

                    // SelectDevices can succeed even when input is denied at Start();
                    // the 'devices' grant read back after Start below is the real
                    // signal, and a grant of 0 makes the session view-only.
                }

                // The cursor_mode is resolved right before the SelectSources call that uses it.
                uint cursorMode = await ResolveCursorModeAsync(
                    connection, _cursorCompositingSupported, _cursorModeOverride,
                    timeout.Token).ConfigureAwait(false);

                uint sourceTypes = await ResolveSourceTypesAsync(connection,
                    timeout.Token).ConfigureAwait(false);

                bool sourcesOk = await SelectSourcesAsync(connection, sessionHandle,
                    sourceTypes, cursorMode, timeout.Token, () => declined = true).ConfigureAwait(false);

                if (!sourcesOk)
                {
                    return PortalHandshakeResult.Failed(declined);
                }

                // The Start interface is the interface CreateSession used, since the portal
                // only accepts Start on the interface that created the session.
                string startInterface = interfaceToUse;

                PortalStartResult? start = await StartAsync(connection, sessionHandle,
                    startInterface, timeout.Token, () => declined = true).ConfigureAwait(false);

                // A Start with no streams counts as failure even though the portal said success,
                // because the caller needs a PipeWire node id.
                if (start == null || start.Streams.Count == 0)
                {
                    return PortalHandshakeResult.Failed(declined);
                }

                // View-only is decided by the portal: the RemoteDesktop interface
                // was used but Start did not grant input devices.
                if (joinedRemoteDesktop)
                {
                    // The grant read back after Start overrides the earlier SelectDevices result,
                    // so the session gets input only when the portal actually handed out devices.
                    joinedRemoteDesktop = HasGrantedDevices(start.GrantedDevices);
                }

                PortalScreenCastSession session = new PortalScreenCastSession(
                    connection, sessionHandle, start.Streams, joinedRemoteDesktop, cursorMode);

                await session.SubscribeClosedAsync().ConfigureAwait(false);

                // Set only after the last step that can throw, so the finally block does not
                // dispose a connection the returned session now uses.
                connectionAdopted = true;

                // Only the first stream is logged; "multiple" is false in SelectSources, so one
                // stream is expected.
                PortalStreamInfo primary = start.Streams[0];
                Log.Info($"[SCREENSHARE] Portal session started: node={primary.NodeId}, " +
                         $"sourceType={primary.SourceType}, " +
                         $"logicalSize={primary.Width}x{primary.Height}, " +
                         $"remoteDesktop={joinedRemoteDesktop}, " +
                         $"grantedDevices={(start.GrantedDevices.HasValue ? start.GrantedDevices.Value.ToString() : "<absent>")}");

                return PortalHandshakeResult.Started(session);
            }
            catch (OperationCanceledException)
            {
                // A timeout and a caller cancellation both land here; declined stays as set by any
                // Response seen before the cancellation.
                Log.Warn($"[SCREENSHARE] No capture source chosen within {PortalTimeout.TotalSeconds:F0}s - portal handshake cancelled or timed out");
                return PortalHandshakeResult.Failed(declined);
            }
            catch (Exception ex)
            {
                Log.Error("[SCREENSHARE] Portal handshake failed: " + ex.Message, ex);
                return PortalHandshakeResult.Failed(declined);
            }
            finally
            {
                // Ownership of the connection passes to the session only after
                // SubscribeClosedAsync has succeeded; every earlier return or exception disposes
                // it here, so a failed handshake never leaves a bus connection open.
                if (!connectionAdopted)
                {
                    connection?.Dispose();
                }
            }
        }
        finally
        {
            timeout.Dispose();
        }
    }

    /// <summary>
    /// Creates a portal session and returns its session_handle, or null if the
    /// user declined / the call failed. Signals onDeclined when the failure was
    /// an explicit user refusal rather than an error.
    /// </summary>
    private static async Task<string?> CreateSessionAsync(
        Connection connection,
        string @interface,
        CancellationToken cancellationToken,
        Action onDeclined)
    {
        string handleToken = PortalRequest.NextToken();

        // Subscribe BEFORE calling, using the request handle we can predict.
        Task<PortalResponse> responseTask = PortalRequest.SubscribeAsync(
            connection, handleToken, cancellationToken);

        MessageWriter writer = connection.GetMessageWriter();
        MessageBuffer message;

        try
        {
            writer.WriteMethodCallHeader(
                "org.freedesktop.portal.Desktop",
                "/org/freedesktop/portal/desktop",
                @interface,
                "CreateSession",
                "a{sv}");

            ArrayStart options = writer.WriteDictionaryStart();
            WriteStringOption(ref writer, "handle_token", handleToken);
            // A separate token names the session object, distinct from the request token above.
            WriteStringOption(ref writer, "session_handle_token", PortalRequest.NextToken());
            writer.WriteDictionaryEnd(options);

            message = writer.CreateMessage();
        }
        finally
        {
            // The writer is disposed even if building the message throws; the created
            // MessageBuffer is used after this.
            writer.Dispose();
        }

        // The method reply only carries the request handle; the real result arrives on the
        // Response signal awaited next, so the reply is dropped.
        await PortalRequest.CallAndDiscardReplyAsync(connection, message).ConfigureAwait(false);

        // This await is cancelled by the linked token when the caller cancels or the whole
        // handshake runs past PortalTimeout, which ends in the OperationCanceledException handler.
        PortalResponse response = await responseTask.ConfigureAwait(false);

        if (!response.IsSuccess)
        {
            PortalRequest.LogNonSuccess("CreateSession", response);

            if (response.IsCancelled)
            {
                onDeclined();
            }

            return null;
        }

        // A success Response without session_handle is treated like a failure, but without calling
        // onDeclined.
        if (!response.Results.TryGetValue("session_handle", out VariantValue handleValue))
        {
            Log.Warn("[SCREENSHARE] Portal CreateSession succeeded but returned no session_handle");
            return null;
        }

        return handleValue.GetString();
    }

    /// <summary>
    /// Requests keyboard + pointer devices on an existing RemoteDesktop session.
    /// Returns false on any failure, which callers must treat as non-fatal.
    /// </summary>
    private static async Task<bool> SelectDevicesAsync(
        Connection connection,
        string sessionHandle,
        CancellationToken cancellationToken)
    {
        string handleToken = PortalRequest.NextToken();

        Task<PortalResponse> responseTask = PortalRequest.SubscribeAsync(
            connection, handleToken, cancellationToken);

        MessageWriter writer = connection.GetMessageWriter();
        MessageBuffer message;

        try
        {
            writer.WriteMethodCallHeader(
                "org.freedesktop.portal.Desktop",
                "/org/freedesktop/portal/desktop",
                "org.freedesktop.portal.RemoteDesktop",
                "SelectDevices",
                "oa{sv}");

            writer.WriteObjectPath(sessionHandle);

            ArrayStart options = writer.WriteDictionaryStart();
            WriteStringOption(ref writer, "handle_token", handleToken);
            // 3 requests both keyboard and pointer; HasGrantedDevices compares the grant against
            // the same mask.
            WriteUInt32Option(ref writer, "types", DeviceTypesKeyboardAndPointer);
            // 0 keeps input grants from being remembered past this session, matching the capture
            // side.
            WriteUInt32Option(ref writer, "persist_mode", 0);
            writer.WriteDictionaryEnd(options);

            message = writer.CreateMessage();
        }
        finally
        {
            writer.Dispose();
        }

        await PortalRequest.CallAndDiscardReplyAsync(connection, message).ConfigureAwait(false);

        PortalResponse response = await responseTask.ConfigureAwait(false);

        // A refusal here never calls onDeclined, because losing input must not be reported as the
        // user declining the share.
        if (!response.IsSuccess)
        {
            PortalRequest.LogNonSuccess("SelectDevices", response);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Selects the capture source(s). Returns false on a hard failure (user
    /// declined the source picker, call error); the caller aborts the handshake.
    /// </summary>
    private static async Task<bool> SelectSourcesAsync(
        Connection connection,
        string sessionHandle,
        uint sourceTypes,
        uint cursorMode,
        CancellationToken cancellationToken,
        Action onDeclined)
    {
        string handleToken = PortalRequest.NextToken();

        Task<PortalResponse> responseTask = PortalRequest.SubscribeAsync(
            connection, handleToken, cancellationToken);

        MessageWriter writer = connection.GetMessageWriter();
        MessageBuffer message;

        try
        {
            writer.WriteMethodCallHeader(
                "org.freedesktop.portal.Desktop",
                "/org/freedesktop/portal/desktop",
                "org.freedesktop.portal.ScreenCast",
                "SelectSources",
                "oa{sv}");

            writer.WriteObjectPath(sessionHandle);

            ArrayStart options = writer.WriteDictionaryStart();
            WriteStringOption(ref writer, "handle_token", handleToken);
            WriteUInt32Option(ref writer, "types", sourceTypes);
            // false limits the picker to one source, so Start is expected to return one stream.
            WriteBoolOption(ref writer, "multiple", false);
            WriteUInt32Option(ref writer, "cursor_mode", cursorMode);

            // 0 = never persist a restore token: the portal grants once per
            // session and forgets afterwards.
            WriteUInt32Option(ref writer, "persist_mode", 0);

            writer.WriteDictionaryEnd(options);

            message = writer.CreateMessage();
        }
        finally
        {
            writer.Dispose();
        }

        await PortalRequest.CallAndDiscardReplyAsync(connection, message).ConfigureAwait(false);

        PortalResponse response = await responseTask.ConfigureAwait(false);

        if (!response.IsSuccess)
        {
            PortalRequest.LogNonSuccess("SelectSources", response);

            if (response.IsCancelled)
            {
                onDeclined();
            }

            return false;
        }

        return true;
    }

    /// <summary>
    /// Whether a Start response carried a usable input grant. An absent or zero
    /// grant makes the session view-only.
    /// </summary>
    internal static bool HasGrantedDevices(uint? grantedDevices)
    {
        // Null means the key was missing or not a uint32 (see ReadGrantedDevices); both are
        // treated as no input.
        if (grantedDevices == null)
        {
            Log.Warn("[SCREENSHARE] Portal Start returned no 'devices' result - the portal will refuse every input call, so the session is view-only. Expected on a backend that does not implement the documented grant");
            return false;
        }

        if (grantedDevices.Value == 0)
        {
            Log.Warn("[SCREENSHARE] Portal granted screen capture but NO input devices - remote interaction was not allowed at the compositor's dialog. Session continues view-only; an inbound controlRequest will be declined");
            return false;
        }

        // A partial grant still enables input; only a missing or zero mask forces view-only.
        // Example: mask 2 with requested 3 logs a warning and returns true.
        if ((grantedDevices.Value & DeviceTypesKeyboardAndPointer) != DeviceTypesKeyboardAndPointer)
        {
            Log.Warn($"[SCREENSHARE] Portal granted only a subset of the requested input devices (mask={grantedDevices.Value})");
        }

        return true;
    }

    private static async Task<PortalStartResult?> StartAsync(
        Connection connection,
        string sessionHandle,
        string @interface,
        CancellationToken cancellationToken,
        Action onDeclined)
    {
        string handleToken = PortalRequest.NextToken();

        Task<PortalResponse> responseTask = PortalRequest.SubscribeAsync(
            connection, handleToken, cancellationToken);

        MessageWriter writer = connection.GetMessageWriter();
        MessageBuffer message;

        try
        {
            writer.WriteMethodCallHeader(
                "org.freedesktop.portal.Desktop",
                "/org/freedesktop/portal/desktop",
                @interface,
                "Start",
                "osa{sv}");

            writer.WriteObjectPath(sessionHandle);

            // Empty parent_window.
            writer.WriteString(string.Empty);

            ArrayStart options = writer.WriteDictionaryStart();
            WriteStringOption(ref writer, "handle_token", handleToken);
            writer.WriteDictionaryEnd(options);

            message = writer.CreateMessage();
        }
        finally
        {
            writer.Dispose();
        }

        await PortalRequest.CallAndDiscardReplyAsync(connection, message).ConfigureAwait(false);

        PortalResponse response = await responseTask.ConfigureAwait(false);

        if (!response.IsSuccess)
        {
            PortalRequest.LogNonSuccess("Start", response);

            if (response.IsCancelled)
            {
                onDeclined();
            }

            return null;
        }

        // A missing streams key returns null, which the caller treats as a failed handshake.
        if (!response.Results.TryGetValue("streams", out VariantValue streamsValue))
        {
            Log.Warn("[SCREENSHARE] Portal Start succeeded but returned no streams");
            return null;
        }

        List<PortalStreamInfo> streams = ParseStreams(streamsValue);
        // Read after the streams so a bad devices value only affects input, never the capture
        // result.
        uint? grantedDevices = ReadGrantedDevices(response);

        return new PortalStartResult(streams, grantedDevices);
    }

    /// <summary>
    /// Reads Start's granted-device bitmask. Absence and 0 are distinct
    /// outcomes: a missing key yields null, while a present 0 is a refusal of input.
    /// </summary>
    private static uint? ReadGrantedDevices(PortalResponse response)
    {
        if (!response.Results.TryGetValue("devices", out VariantValue devicesValue))
        {
            return null;
        }

        try
        {
            return devicesValue.GetUInt32();
        }
        catch (Exception ex)
        {
            Log.Warn($"[SCREENSHARE] Portal Start 'devices' result was not a uint32 ({ex.Message}); treating the session as view-only");
            // A mistyped value is folded into the same null as a missing key rather than failing
            // the already started capture.
            return null;
        }
    }

    /// <summary>
    /// Parses a{sv} stream entries: node_id(u), {source_type(u), position((ii)), size((ii))}.
    /// </summary>
    private static List<PortalStreamInfo> ParseStreams(VariantValue streamsValue)
    {
        List<PortalStreamInfo> streams = new List<PortalStreamInfo>();

        for (int i = 0; i < streamsValue.Count; i++)
        {
            VariantValue stream = streamsValue.GetItem(i);
            // Each stream entry is a (u a{sv}) struct: item 0 is the node id, item 1 the
            // per-stream options.
            uint nodeId = stream.GetItem(0).GetUInt32();
            VariantValue options = stream.GetItem(1);

            // MONITOR
            uint sourceType = 1;
            int x = 0, y = 0, width = 0, height = 0;

            for (int j = 0; j < options.Count; j++)
            {
                var entry = options.GetDictionaryEntry(j);
                string key = entry.Key.GetString();

                // Unknown option keys are ignored.
                switch (key)
                {
                    case "source_type":
                        sourceType = entry.Value.GetUInt32();
                        break;
                    case "position":
                        x = entry.Value.GetItem(0).GetInt32();
                        y = entry.Value.GetItem(1).GetInt32();
                        break;
                    case "size":
                        width = entry.Value.GetItem(0).GetInt32();
                        height = entry.Value.GetItem(1).GetInt32();
                        break;
                }
            }

            streams.Add(new PortalStreamInfo(nodeId, sourceType, x, y, width, height));
        }

        return streams;
    }

    private static async Task<uint> ResolveCursorModeAsync(
        Connection connection,
        bool cursorCompositingSupported,
        uint? cursorModeOverride,
        CancellationToken cancellationToken)
    {
        uint available = await TryGetUInt32PropertyAsync(connection,
            "AvailableCursorModes", cancellationToken).ConfigureAwait(false);

        // The override skips the scale probe and ChooseCursorMode entirely and is sent even if the
        // backend does not advertise that mode.
        if (cursorModeOverride.HasValue)
        {
            Log.Info($"[SCREENSHARE] cursor_mode overridden to {cursorModeOverride.Value} " +
                     $"(backend advertises {available}) - manual harness only");
            return cursorModeOverride.Value;
        }

        // The display scale only matters when EMBEDDED would otherwise be chosen and an
        // alternative (HIDDEN, or METADATA on a host that can composite it) is offered,
        // so the scale is probed only in that case.
        bool exposesCursorOption =
            (available & CursorModeEmbedded) != 0 &&
            ((available & CursorModeHidden) != 0 ||
             (cursorCompositingSupported && (available & CursorModeMetadata) != 0));

        bool fractionalScale = exposesCursorOption
            && await MutterDisplayScaleProbe.HasFractionalScaleAsync(connection, cancellationToken).ConfigureAwait(false);

        // When no alternative exists, fractionalScale stays false here, so the chooser falls
        // through to EMBEDDED or HIDDEN.
        uint requested = ChooseCursorMode(available, fractionalScale, cursorCompositingSupported);

        if (fractionalScale && requested == CursorModeMetadata)
        {
            Log.Info("[SCREENSHARE] Requesting a METADATA cursor: this display is fractionally scaled, so an embedded cursor would be composited at the client's buffer scale into a frame drawn at the ceiling of the monitor scale and shown to the admin in the wrong place. The cursor will be reported out of band and drawn here instead");
        }
        else if (fractionalScale && requested == CursorModeHidden)
        {
            Log.Info("[SCREENSHARE] Requesting a HIDDEN cursor: this display is fractionally scaled and this host cannot composite a metadata cursor, so an embedded cursor would be shown to the admin in the wrong place. The admin still sees their own pointer");
        }

        return requested;
    }

    /// <summary>
    /// Chooses cursor_mode for a capture - a pure function, so the whole matrix is testable.
    /// On a fractionally scaled display METADATA is picked when this host can composite it and
    /// the backend offers it, else HIDDEN when offered. Otherwise EMBEDDED where offered, else
    /// HIDDEN, else 0.
    /// </summary>
    internal static uint ChooseCursorMode(uint availableModes, bool fractionalScale, bool cursorCompositingSupported = false)
    {
        bool hiddenAvailable = (availableModes & CursorModeHidden) != 0;

        // METADATA is tried before HIDDEN, so a host that can draw the cursor itself keeps a
        // visible pointer on a fractionally scaled display; both branches need fractionalScale, so
        // an unscaled display never leaves EMBEDDED. Example: available = 7, fractionalScale true,
        // compositing true gives 4; with compositing false it gives 1.
        if (fractionalScale && cursorCompositingSupported && (availableModes & CursorModeMetadata) != 0)
        {
            return CursorModeMetadata;
        }

        if (fractionalScale && hiddenAvailable)
        {
            return CursorModeHidden;
        }

        if ((availableModes & CursorModeEmbedded) != 0)
        {
            return CursorModeEmbedded;
        }

        if (hiddenAvailable)
        {
            return CursorModeHidden;
        }

        // A zero return means none of the three known bits was offered, for example when
        // AvailableCursorModes could not be read and TryGetUInt32PropertyAsync returned 0.
        return 0;
    }

    private static async Task<uint> ResolveSourceTypesAsync(
        Connection connection,
        CancellationToken cancellationToken)
    {
        uint available = await TryGetUInt32PropertyAsync(connection,
            "AvailableSourceTypes", cancellationToken).ConfigureAwait(false);

        // MONITOR | WINDOW when the property is unavailable.
        return available != 0 ? available : 3;
    }

    private static async Task<uint> TryGetUInt32PropertyAsync(
        Connection connection,
        string property,
        CancellationToken cancellationToken)
    {
        try
        {
            MessageWriter writer = connection.GetMessageWriter();
            MessageBuffer message;

            try
            {
                writer.WriteMethodCallHeader(
                    "org.freedesktop.portal.Desktop",
                    "/org/freedesktop/portal/desktop",
                    "org.freedesktop.DBus.Properties",
                    "Get",
                    "ss");

                writer.WriteString("org.freedesktop.portal.ScreenCast");
                writer.WriteString(property);

                message = writer.CreateMessage();
            }
            finally
            {
                writer.Dispose();
            }

            // Checked before the Get call because the call itself does not take the token.
            cancellationToken.ThrowIfCancellationRequested();

            return await connection.CallMethodAsync(message,
                (Message m, object? _) => m.GetBodyReader().ReadVariantValue().GetUInt32()).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            Log.Warn($"[SCREENSHARE] Portal property '{property}' unavailable ({ex.Message}); using a default");
            // 0 is the shared "unknown" value that both callers turn into a default.
            return 0;
        }
    }

    /// <summary>
    /// Each helper writes one a{sv} entry; callers must stay inside a WriteDictionaryStart/End
    /// pair.
    /// </summary>
    private static void WriteStringOption(ref MessageWriter writer, string key, string value)
    {
        writer.WriteDictionaryEntryStart();
        writer.WriteString(key);
        writer.WriteVariantString(value);
    }

    private static void WriteUInt32Option(ref MessageWriter writer, string key, uint value)
    {
        writer.WriteDictionaryEntryStart();
        writer.WriteString(key);
        writer.WriteVariantUInt32(value);
    }

    private static void WriteBoolOption(ref MessageWriter writer, string key, bool value)
    {
        writer.WriteDictionaryEntryStart();
        writer.WriteString(key);
        writer.WriteVariantBool(value);
    }

    private sealed record PortalStartResult(
        IReadOnlyList<PortalStreamInfo> Streams,
        uint? GrantedDevices);
}

/// <summary>
/// Outcome of a handshake attempt. Distinguishes user refusal from error so the
/// caller can tell the administrator something more useful than "it failed".
/// </summary>
internal sealed class PortalHandshakeResult
{
    /// <summary>
    /// Only the two factories construct this, so a started result never carries DeclinedByUser =
    /// true.
    /// </summary>
    private PortalHandshakeResult(PortalScreenCastSession? session, bool declinedByUser)
    {
        Session = session;
        DeclinedByUser = declinedByUser;
    }

    public PortalScreenCastSession? Session { get; }

    public bool DeclinedByUser { get; }

    public static PortalHandshakeResult Started(PortalScreenCastSession session)
    {
        return new PortalHandshakeResult(session, false);
    }

    /// <summary>
    /// Session is always null here; declined says whether the user refused rather than an error
    /// occurring.
    /// </summary>
    public static PortalHandshakeResult Failed(bool declined)
    {
        return new PortalHandshakeResult(null, declined);
    }
}
