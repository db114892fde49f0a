/*
 * Key-value settings with typed getters and setters; GetInt and GetBool fall back to 0 and false
 * unless given a default, while GetString takes no default.
 */
namespace MELRAVAN.Common.Platform
{
    public interface IConfigStore
    {
        string GetString(string key);
        int GetInt(string key, int defaultValue = 0);
        bool GetBool(string key, bool defaultValue = false);

        void SetString(string key, string value);
        void SetInt(string key, int value);
        void SetBool(string key, bool value);

    }
}
