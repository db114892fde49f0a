/*
 * Keeps the service pipe name in one constant for all references.
 */
namespace Product;

public static class PipeInfo
{
    public const string ServicePipeName = "uidService";
}
