/*
 * Directory providers, which Newtonsoft.Json reads and writes through DirectoryTypeConverter
 * instead of its default enum handling.
 */
using Newtonsoft.Json;

namespace MELRAVAN.Common.Json
{
    [JsonConverter(typeof(DirectoryTypeConverter))]
    public enum DirectoryType
    {
        MicrosoftEntra = 0,
        MicrosoftEntraOneClick,
        MicrosoftAD,
        GoogleWorkspace,
        LDAP,
        JumpCloud,
        /// <summary>
        /// None is the last member and not 0; default(DirectoryType) is MicrosoftEntra.
        /// </summary>
        None
    }
}
