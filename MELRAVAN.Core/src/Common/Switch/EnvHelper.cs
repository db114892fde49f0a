/*
 * Maps a host name to a release environment by its suffix. It also picks a service environment
 * either from a host name or, when no host is given, from flag files checked through FileHelper.
 */
using System;
using Identity.Net.Utils;
using MELRAVAN.Common.Utils;


namespace MELRAVAN.Common.Switch
{
    class EnvHelper
    {
        public enum ENV
        {
            GA,
            DF,
            DEV
        }

        public static ENV GetEnv(string host)
        {
            ENV env = ENV.GA;
            // A null host matches neither suffix and stays GA; the DF suffix is tested before the
            // preview suffix.
            if (host?.EndsWith("df.vendor.example") == true)
            {
                env = ENV.DF;
            }
            else if (host?.EndsWith("preview.example") == true)
            {
                env = ENV.DEV;
            }

            return env;
        }

        public static bool IsInternal(string host)
        {
            return GetEnv(host) != ENV.GA;
        }

        public static SvcEnv GetSvcEnv(string host = null)
        {
            // With a blank host, the flag files decide, and the STG flag takes precedence over the
            // DEV flag when both are set.
            if (host.IsBlank())
            {
                // Determine environment based on flag files when called without hostname
                if (FileHelper.IsUnasStgEnable())
                    return SvcEnv.STG;
                else if (FileHelper.IsUnasDevEnable())
                    return SvcEnv.DEV;
                else
                    return SvcEnv.PRD;
            }

            // Example: a host ending in "stg.svc.vendor.example" gives STG; any host matching
            // neither suffix gives PRD.
            if (host.EndsWith("stg.svc.vendor.example"))
            {
                return SvcEnv.STG;
            }
            else if (host.EndsWith("dev.svc.vendor.example"))
            {
                return SvcEnv.DEV;
            }
            else
            {
                return SvcEnv.PRD;
            }
        }
    }
}
