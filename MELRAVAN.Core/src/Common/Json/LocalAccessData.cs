/*
 * Bundles what LAN access to a console needs: an IP, a sid, a user token, a public-proxy flag and
 * an optional probe timeout. ToLocalAccessData fills it from a DataContext, taking the IP and
 * proxy flag from the global credential, the sid from the invite data and the token from the user
 * credential.
 */
using Identity.Net.Utils;
using MELRAVAN.Common.Context;
using MELRAVAN.Common.Json.Credential;

namespace MELRAVAN.Common.Json
{
    public class LocalAccessData
    {
        public string ip;
        public string sid;
        public UserTokenData token;
        public bool canPublicProxy;
        public int? probeTimeoutSeconds;

        public bool IsInvalid()
        {
            if (new object[] { ip, sid, token }.IsInvalid()) return true;
            if (token.IsInvalid()) return true;

            return false;
        }
    }

    internal static class LocalAccessDataExtensions
    {
        public static LocalAccessData ToLocalAccessData(this DataContext context)
        {
            var data = new LocalAccessData();

            // Comparing with "!= true" treats a null anywhere in the chain the same as a missing
            // feature, which returns an instance left at its defaults.
            if (context?.GlobalCred?.Features?.Contains("user_token_lan_access") != true) return data;

            data.ip = context.GlobalCred.ConsoleLanIp;
            data.sid = context.InviteData?.Sid;
            data.token = context.UserCred?.UserTokenInfo;
            data.canPublicProxy = context.GlobalCred.CanPublicProxy;

            return data;
        }
    }
}
