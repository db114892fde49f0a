/*
 * A process id and a Goodbye flag, sent as a presence payload.
 */
namespace MELRAVAN.Common.Pipes;

public class AppPresenceData
{
    public int Pid { get; set; }
    public bool Goodbye { get; set; }
}
