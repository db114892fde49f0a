using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;
using Tmds.DBus.Protocol;

namespace MELRAVAN.Platform.Linux.Common.ScreenShare;

/// <summary>
/// A started ScreenCast portal session held on its own owned
/// <see cref="Tmds.DBus.Protocol.Connection"/>.  Issues the per-session calls
/// (<c>OpenPipeWireRemote</c>, the <c>RemoteDesktop.Notify*</c> family,
/// <c>Session.Close</c>) and disposes the connection on
/// <see cref="IDisposable.Dispose"/>.
/// </summary>
internal sealed class PortalScreenCastSession : IPortalCaptureSession
{
	private static readonly log4net.ILog Log = log4net.LogManager.GetLogger("screen-share", "screen-share");

	private readonly Tmds.DBus.Protocol.Connection _connection;
	private bool _disposed;

	public PortalScreenCastSession(
		Tmds.DBus.Protocol.Connection connection,
		string sessionHandle,
		IReadOnlyList<PortalStreamInfo> streams,
		bool remoteDesktopEnabled,
		uint cursorMode = 0)
	{
		_connection = connection;
		SessionHandle = sessionHandle;
		Streams = streams;
		RemoteDesktopEnabled = remoteDesktopEnabled;
		CursorMode = cursorMode;
	}

	/// <summary>
	/// The cursor mode the pipeline's <c>cursor-mode</c> must be set to.
	/// </summary>
	public uint CursorMode { get; }

	public string SessionHandle { get; }
	public IReadOnlyList<PortalStreamInfo> Streams { get; }
	public bool RemoteDesktopEnabled { get; }

	/// <summary>Fires if the portal session closes while held.</summary>
	public event EventHandler? Closed;

	/// <summary>The shared, owned portal connection.</summary>
	public Tmds.DBus.Protocol.Connection Connection => _connection;

	/// <summary>
	/// Subscribes the held session's <c>org.freedesktop.portal.Session.Closed</c>
	/// (emitted on the session handle's path) and surfaces it as
	/// <see cref="Closed"/>.  The compositor emits it when access is revoked or
	/// the sessioned source goes away.
	/// </summary>
	public async Task SubscribeClosedAsync()
	{
		// Only the portal service may raise this signal, and only on this session's object path;
		// any other sender or path is ignored.
		MatchRule closedRule = new()
		{
			Type = MessageType.Signal,
			Sender = "org.freedesktop.portal.Desktop",
			Path = SessionHandle,
			Interface = "org.freedesktop.portal.Session",
			Member = "Closed",
		};

		await _connection.AddMatchAsync(
			closedRule,
			static (Message _, object? __) => true,
			(ex, _, __, ___) =>
			{
				// A null exception means a matched signal arrived, not that the observer ended.
				if (ex is null)
				{
					Log.Info("[SCREENSHARE] Portal session closed by the compositor (user revoked sharing or source went away)");
					// A throwing subscriber is logged so it cannot fault the bus observer.
					try { Closed?.Invoke(this, EventArgs.Empty); }
					catch (Exception fireEx) { Log.Warn("[SCREENSHARE] Closed handler threw: " + fireEx.Message, fireEx); }
					return;
				}

				// Clean agent-initiated shutdown: Dispose disposes _connection, which ends
				// the observer with an ObjectDisposedException. Expected — don't WARN over it.
				if (_disposed || ex is ObjectDisposedException)
				{
					Log.Debug("[SCREENSHARE] Portal session Closed-signal observer ended with the connection (teardown)");
					return;
				}

				Log.Warn("[SCREENSHARE] Portal session Closed-signal handler error: " + ex.Message);
			},
			null,
			null,
			false,
			true).ConfigureAwait(false);
	}

	/// <summary>
	/// <c>OpenPipeWireRemote(oa{sv})</c> — the PipeWire fd the capture pipeline
	/// connects through to reach the session's streams.
	/// </summary>
	public async Task<SafeFileHandle> OpenPipeWireRemoteAsync()
	{
		// Calling this after Dispose throws, unlike the Notify calls and CloseAsync, which quietly
		// return.
		ObjectDisposedException.ThrowIf(_disposed, this);

		MessageWriter writer = _connection.GetMessageWriter();
		MessageBuffer message;
		try
		{
			writer.WriteMethodCallHeader(
				destination: "org.freedesktop.portal.Desktop",
				path: "/org/freedesktop/portal/desktop",
				@interface: "org.freedesktop.portal.ScreenCast",
				member: "OpenPipeWireRemote",
				signature: "oa{sv}",
				flags: MessageFlags.None);
			writer.WriteObjectPath(SessionHandle);
			// An empty a{sv} dictionary is still written, because the signature demands it.
			ArrayStart options = writer.WriteDictionaryStart();
			writer.WriteDictionaryEnd(options);
			// The writer is disposed in the finally block even when building the message throws,
			// so a failed build never leaks it.
			message = writer.CreateMessage();
		}
		finally
		{
			writer.Dispose();
		}

		return await _connection.CallMethodAsync<SafeFileHandle>(
			message,
			static (Message m, object? _) => m.GetBodyReader().ReadHandle<SafeFileHandle>()
			    ?? throw new InvalidOperationException("OpenPipeWireRemote reply carried no file descriptor"),
			null).ConfigureAwait(false);
	}

	/// <summary>
	/// <c>Session.Close()</c>, then disposes the session and its owned connection.
	/// A session the compositor already dropped is logged at debug; any other
	/// failure is logged and swallowed.
	/// </summary>
	public async Task CloseAsync()
	{
		// A second close is a no-op, so CloseAsync and Dispose may both run in either order.
		if (_disposed)
		{
			return;
		}

		try
		{
			MessageWriter writer = _connection.GetMessageWriter();
			MessageBuffer message;
			try
			{
				writer.WriteMethodCallHeader(
					destination: "org.freedesktop.portal.Desktop",
					path: SessionHandle,
					@interface: "org.freedesktop.portal.Session",
					member: "Close",
					flags: MessageFlags.None);
				message = writer.CreateMessage();
			}
			finally
			{
				writer.Dispose();
			}

			await _connection.CallMethodAsync(message).ConfigureAwait(false);
		}
		catch (DBusException ex) when (IsSessionAlreadyGone(ex))
		{
			Log.Debug("[SCREENSHARE] Portal session was already closed by the compositor (" + ex.ErrorName + ")");
		}
		catch (Exception ex)
		{
			Log.Warn("[SCREENSHARE] Portal Session.Close failed (session dropped on disconnect regardless): " + ex.Message);
		}
		finally
		{
			// Dispose runs on every path, including failures, so the owned connection is always
			// released.
			Dispose();
		}
	}

	/// <summary>
	/// Portal replies that mean "the other end already went away" — a clean shutdown
	/// race in which the session object is already gone on the compositor side.
	/// Logged at debug; everything else is logged as a warning.
	/// </summary>
	private static bool IsSessionAlreadyGone(DBusException ex)
	{
		string error = ex.ErrorName;
		return error is "org.freedesktop.DBus.Error.UnknownMethod"
			or "org.freedesktop.DBus.Error.UnknownObject"
			or "org.freedesktop.DBus.Error.ServiceUnknown";
	}

	/// <summary>
	/// The args writer takes the MessageWriter by ref because it is a struct; a by-value copy would
	/// lose whatever the callback writes.
	/// </summary>
	private delegate void WriteNotifyArgs(ref MessageWriter writer);

	// ------------------------------------------------------------------
	// Control channel — RemoteDesktop.Notify* as direct session-bus method
	// calls, fire-and-forget. A send that cannot go out is logged and skipped,
	// and any other failure is logged, so a dropped connection never kills
	// the share.
	// ------------------------------------------------------------------

	public void NotifyPointerMotionAbsolute(uint stream, double x, double y) =>
		SendNotify(
			"NotifyPointerMotionAbsolute",
			"oa{sv}udd",
			(ref MessageWriter w) =>
			{
				w.WriteUInt32(stream);
				w.WriteDouble(x);
				w.WriteDouble(y);
			});

	public void NotifyPointerMotion(double dx, double dy) =>
		SendNotify(
			"NotifyPointerMotion",
			"oa{sv}dd",
			(ref MessageWriter w) =>
			{
				w.WriteDouble(dx);
				w.WriteDouble(dy);
			});

	public void NotifyPointerButton(int button, bool pressed) =>
		SendNotify(
			"NotifyPointerButton",
			"oa{sv}iu",
			(ref MessageWriter w) =>
			{
				w.WriteInt32(button);
				// The boolean goes out as a u, 1 for pressed and 0 for released, to match the "iu"
				// signature.
				w.WriteUInt32(pressed ? 1u : 0u);
			});

	public void NotifyPointerAxis(double dx, double dy) =>
		SendNotify(
			"NotifyPointerAxis",
			"oa{sv}dd",
			(ref MessageWriter w) =>
			{
				w.WriteDouble(dx);
				w.WriteDouble(dy);
			});

	public void NotifyPointerAxisDiscrete(uint axis, int steps) =>
		SendNotify(
			"NotifyPointerAxisDiscrete",
			"oa{sv}ui",
			(ref MessageWriter w) =>
			{
				w.WriteUInt32(axis);
				w.WriteInt32(steps);
			});

	public void NotifyKeyboardKeycode(int keycode, bool pressed) =>
		SendNotify(
			"NotifyKeyboardKeycode",
			"oa{sv}iu",
			(ref MessageWriter w) =>
			{
				w.WriteInt32(keycode);
				w.WriteUInt32(pressed ? 1u : 0u);
			});

	public void NotifyKeyboardKeysym(int keysym, bool pressed) =>
		SendNotify(
			"NotifyKeyboardKeysym",
			"oa{sv}iu",
			(ref MessageWriter w) =>
			{
				w.WriteInt32(keysym);
				w.WriteUInt32(pressed ? 1u : 0u);
			});

	/// <summary>
	/// Sends one fire-and-forget <c>RemoteDesktop.Notify*</c> method call.
	/// Tolerant of a dead connection (treated as "share already gone"); any
	/// other failure is logged as a warning.
	/// </summary>
	private void SendNotify(string member, string signature, WriteNotifyArgs writeArgs)
	{
		// Input that arrives after dispose is dropped silently rather than throwing on a closed
		// connection.
		if (_disposed)
		{
			return;
		}

		try
		{
			MessageWriter writer = _connection.GetMessageWriter();
			MessageBuffer message;
			try
			{
				writer.WriteMethodCallHeader(
					destination: "org.freedesktop.portal.Desktop",
					path: "/org/freedesktop/portal/desktop",
					@interface: "org.freedesktop.portal.RemoteDesktop",
					member: member,
					signature: signature,
					flags: MessageFlags.NoReplyExpected);
				// The session path and the empty options dict come first, as the "oa{sv}" prefix
				// of every signature here requires; the per-call arguments follow.
				writer.WriteObjectPath(SessionHandle);
				// The options dict is always empty here.
				ArrayStart options = writer.WriteDictionaryStart();
				writer.WriteDictionaryEnd(options);
				writeArgs(ref writer);
				message = writer.CreateMessage();
			}
			finally
			{
				writer.Dispose();
			}

			// A false return means the connection cannot send right now; that is treated as the
			// share already being gone.
			if (!_connection.TrySendMessage(message))
			{
				Log.Debug("[SCREENSHARE] Could not send " + member + " - portal connection unavailable");
			}
		}
		catch (Exception ex)
		{
			Log.Warn("[SCREENSHARE] " + member + " failed: " + ex.Message);
		}
	}

	public void Dispose()
	{
		if (_disposed)
		{
			return;
		}

		// The flag is set before the connection is disposed so the Closed observer, which ends
		// during that dispose, logs it as teardown.
		_disposed = true;
		// Subscribers are cleared so no Closed event fires once the session has been disposed on
		// our side.
		Closed = null;

		try
		{
			_connection.Dispose();
		}
		catch (Exception ex)
		{
			Log.Warn("[SCREENSHARE] Disposing the portal session connection threw: " + ex.Message);
		}
	}
}
