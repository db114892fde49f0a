/*
 * Turns a Flurl call into a short result label, either a network error marker or the response
 * status code.
 */
using Flurl.Http;

namespace MELRAVAN.Common.Http
{
    internal static class FlurlCallHelper
    {
        public static string GetResultStatus(FlurlCall call)
        {
            // A null or uncompleted call counts as a network error; a completed call with no
            // response yields an empty string.
            if (!call?.Completed ?? true)
            {
                // 网络错误[error]
                return "network_error";
            }
            else
            {
                // 状态码[StatusCode]
                return $"{call?.Response?.StatusCode}";
            }
        }
    }
}
