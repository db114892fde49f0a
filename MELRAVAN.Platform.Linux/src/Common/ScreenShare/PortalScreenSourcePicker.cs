using System;
using System.Threading.Tasks;
using Identity.Net;
using MELRAVAN.Common.ScreenShare;

namespace MELRAVAN.Platform.Linux.Common.ScreenShare;

/// <summary>
/// <see cref="IScreenSourcePicker.PickAsync"/> routed through the ScreenCast
/// portal — the desktop's own picker.  The portal <c>Start</c> response carries
/// the chosen stream, which is mapped to a source descriptor, and the live
/// session is parked in <see cref="PortalSessionBroker"/> until it is claimed.
/// </summary>
internal sealed class PortalScreenSourcePicker : IScreenSourcePicker
{
	private static readonly log4net.ILog Log = log4net.LogManager.GetLogger("screen-share", "screen-share");

	private readonly LinuxScreenShareAvailability _availability;

	public PortalScreenSourcePicker(LinuxScreenShareAvailability availability)
	{
		_availability = availability;
	}

	public async Task<ScreenSourcePickResult> PickAsync()
	{
		// Without RemoteDesktop support the session is still started, but view-only.
		bool enableInput = _availability.IsRemoteControlSupported();
		if (!enableInput)
		{
			Log.Info("[SCREENSHARE] No portal backend implements RemoteDesktop - the session will be view-only");
		}

		// A re-pick supersedes anything still parked from the previous choice.
		PortalSessionBroker.DiscardPending();

		// Compose the cursor into the frame only if gdkpixbufoverlay is available;
		// without it the cursor is hidden.
		bool composeCursor = GstInterop.HasElementFactory("gdkpixbufoverlay");
		if (!composeCursor)
		{
			Log.Info("[SCREENSHARE] gdkpixbufoverlay is not installed, so a " +
			         "fractionally-scaled display will hide the endpoint's cursor rather " +
			         "than draw it");
		}

		PortalScreenCastClient portal = new(
			remoteDesktopSupported: enableInput,
			cursorCompositingSupported: composeCursor);
		PortalHandshakeResult handshake = await portal.CreateAndStartAsync(System.Threading.CancellationToken.None)
			.ConfigureAwait(false);

		PortalScreenCastSession? session = handshake.Session;
		if (session is null)
		{
			// No session means no descriptor and nothing parked.
			return ClassifyFailedHandshake(handshake);
		}

		// Portal stream -> ONE descriptor carrying its handle.
		ScreenShareSource descriptor = PortalSourceMapper.ToScreenShareSource(
			session.Streams[0],
			static (key, fallback) => ResolveString(key, fallback));

		// Park the live portal session until the service claims it.
		// Unclaimed sessions are reaped by the broker's timeout.
		PortalSessionBroker.Park(descriptor.Handle, session);

		return ScreenSourcePickResult.Selected(descriptor);
	}

	/// <summary>
	/// A null session is either the user's decline or an abandoned pick (for
	/// example a request the portal rejected); only the former is reported as
	/// <see cref="ScreenSourcePickResult.Declined"/>.
	/// </summary>
	internal static ScreenSourcePickResult ClassifyFailedHandshake(PortalHandshakeResult handshake) =>
		handshake.DeclinedByUser ? ScreenSourcePickResult.Declined() : ScreenSourcePickResult.Abandoned();

	/// <summary>
	/// Display string from the endpoint's resources, caller default on any miss
	/// (broken resources must not break a share).
	/// </summary>
	private static string ResolveString(string key, string fallback)
	{
		try
		{
			string? localized = Resource.GetString(key);
			// An empty resource string counts as a miss, the same as a missing one.
			return string.IsNullOrEmpty(localized) ? fallback : localized;
		}
		catch (Exception ex)
		{
			Log.Warn("[SCREENSHARE] Resource '" + key + "' lookup failed: " + ex.Message);
			return fallback;
		}
	}
}
