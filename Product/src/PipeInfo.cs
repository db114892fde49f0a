/*
 * Holds the service pipe name as a const, which is inlined into callers.
 */
namespace Product
{
    public static class PipeInfo
    {
        public const string ServicePipeName = "uidService";
    }
}
