/*
 * Holds a default schema version as a static field that can be reassigned at runtime.
 */
namespace Product
{
    public static class FeatureControl
    {
        public static string DefaultSchemaVersion = "2.2";
    }
}
