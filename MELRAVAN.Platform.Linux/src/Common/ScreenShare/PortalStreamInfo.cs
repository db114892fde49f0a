/*
 * Immutable holder for one portal stream; the source mapper makes its node id the descriptor
 * handle and reads a source type of 2 as a window, anything else as a monitor.
 */
namespace MELRAVAN.Platform.Linux.Common.ScreenShare;

/// <summary>One stream of a started ScreenCast portal session.</summary>
internal sealed class PortalStreamInfo
{
	public PortalStreamInfo(uint nodeId, uint sourceType, int x, int y, int width, int height)
	{
		NodeId = nodeId;
		SourceType = sourceType;
		X = x;
		Y = y;
		Width = width;
		Height = height;
	}

	public uint NodeId { get; }
	public uint SourceType { get; }
	public int X { get; }
	public int Y { get; }
	public int Width { get; }
	public int Height { get; }
}
