// Stand-in for the maker's Identity.Net library (no registry serves it), written from its callers.
namespace Identity.Net
{
    /// <summary>
    /// Result of a service call (VPN, Wi-Fi, wired auth, drives). <see cref="Message"/> is the
    /// text for logs; <see cref="Reason"/> carries a key the UI compares (for example
    /// "VPN Endpoint Unavailable" or "Cancel Connection").
    /// </summary>
    public class Result
    {
        public Result(bool isSuccess)
            : this(isSuccess ? ResultCode.OK : ResultCode.FAILED)
        {
        }

        public Result(ResultCode code)
            : this(code, null, null, null)
        {
        }

        public Result(ResultCode code, string message)
            : this(code, message, null, null)
        {
        }

        public Result(ResultCode code, string message, Exception exception)
            : this(code, message, null, exception)
        {
        }

        public Result(ResultCode code, string message, string reason, Exception exception = null)
        {
            _code = code;
            Message = message ?? exception?.Message ?? string.Empty;
            Reason = reason ?? string.Empty;
        }

        private readonly ResultCode _code;

        public bool IsSuccess => _code == ResultCode.OK;

        public string Message { get; }

        public string Reason { get; }
    }
}
