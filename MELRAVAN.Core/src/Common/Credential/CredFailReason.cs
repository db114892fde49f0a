/*
 * Readable failure reasons for credential steps: download, decrypt, timeout, upgrade to ent, being
 * superseded by a newer import, or unknown.
 */
using MELRAVAN.Common.Json;

namespace MELRAVAN.Common.Credential
{
    public static class CredFailReason
    {
        public const string Credential = "download credential failed";
        public const string Decrypt = "decrypt credential failed";
        public const string Unknown = "Unknown Error";
        public const string UpgradedEnt = "upgraded to ent";
        public const string RequestTimeout = "request timeout";
        public const string Superseded = "superseded by a newer import";
    }
}
