/*
 * ToString gives the reason name alone, or the reason, a space and the detail when detail is
 * non-null.
 */
namespace MELRAVAN.Common.ConsoleConnection;

public struct RemoteConnectionFailReson
{
  public RTCFailReason reason;

  public string detail;

  public override string ToString()
  {
    if (detail != null)
    {
      return $"{reason} {detail}";
    }
    else
    {
      return reason.ToString();
    }
  }
}
