/*
 * Operation names for a remote audit stream: open, line and close.
 */
namespace MELRAVAN.Common.Pipes
{
    public static class RemoteAuditOp
    {
        public const string Open  = "open";
        public const string Line  = "line";
        public const string Close = "close";
    }
}
