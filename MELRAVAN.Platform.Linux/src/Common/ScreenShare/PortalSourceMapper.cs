using System;
using MELRAVAN.Common.ScreenShare;

namespace MELRAVAN.Platform.Linux.Common.ScreenShare;

/// <summary>
/// Pure, testable mapping from a ScreenCast portal stream onto the single
/// flat <see cref="ScreenShareSource"/> DTO — node id, source kind, bounds
/// and a human-readable title.
/// </summary>
internal static class PortalSourceMapper
{
	/// <summary>
	/// Generic title keys and their fallbacks for a shared display or window.
	/// </summary>
	internal const string TitleKeyDisplay = "screenshare.source.shared_display";
	internal const string TitleKeyWindow = "screenshare.source.shared_window";
	internal const string TitleFallbackDisplay = "A display";
	internal const string TitleFallbackWindow = "An application window";

	/// <param name="localize">
	/// Title-key resolver (endpoint Resource.GetString in production); receives
	/// the fallback shown when the resource file lacks the key.
	/// </param>
	public static ScreenShareSource ToScreenShareSource(
		PortalStreamInfo stream,
		Func<string, string, string> localize)
	{
		ScreenShareSourceKind kind = MapKind(stream.SourceType);
		// Any kind other than Monitor, which here means Window, gets the window title.
		string title = kind == ScreenShareSourceKind.Monitor
			? localize(TitleKeyDisplay, TitleFallbackDisplay)
			: localize(TitleKeyWindow, TitleFallbackWindow);

		return new ScreenShareSource(
			handle: stream.NodeId,
			kind: kind,
			title: title,
			bounds: new ScreenShareSourceBounds(stream.X, stream.Y, stream.Width, stream.Height),
			isMinimized: false);
	}

	public static ScreenShareSourceKind MapKind(uint sourceType) =>
		sourceType == 2 ? ScreenShareSourceKind.Window : ScreenShareSourceKind.Monitor;
}
