// Stand-in for the maker's Identity.Net library (no registry serves it), written from its callers.
namespace Identity.Net
{
    /// <summary>
    /// Outcome codes of service calls. The callers spell members in several ways; the spellings
    /// of one meaning share a value (OK = SUCCESS = Success; FAILED = Failure; ERROR = Error).
    /// Only the success value counts as success in <see cref="Result"/>.
    /// </summary>
    public enum ResultCode
    {
        OK = 0,
        SUCCESS = OK,
        Success = OK,
        FAILED = 1,
        Failure = FAILED,
        ERROR = 2,
        Error = ERROR,
        General = 3,
        INTERNAL_ERR = 4,
        Invalid = 5,
    }
}
