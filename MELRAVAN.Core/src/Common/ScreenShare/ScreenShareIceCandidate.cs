namespace MELRAVAN.Common.ScreenShare
{
    /// <summary>
    /// One ICE candidate passed between the peer connection and the signalling transport.
    /// </summary>
    public sealed record ScreenShareIceCandidate(string Candidate, string SdpMid, int SdpMLineIndex);
}
