/*
 * Process-wide settings held in mutable statics, reassignable at run time.
 */
namespace Product;

public static class FeatureControl
{
    public static string DefaultSchemaVersion = "2.2";
    public static string FabricSchemaVersion = "2.3";
    public static bool EnableScreenShare = true;
}
