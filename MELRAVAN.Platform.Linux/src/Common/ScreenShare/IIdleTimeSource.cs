using System;
using System.Threading.Tasks;

namespace MELRAVAN.Platform.Linux.Common.ScreenShare;

/// <summary>
/// Where the session's idle time comes from.
/// </summary>
internal interface IIdleTimeSource : IDisposable
{
    string Name { get; }

    /// <summary>
    /// How often this source is worth asking.
    /// </summary>
    int ResolutionMs { get; }

    /// <summary>
    /// Milliseconds since the user last touched the input, or <see langword="null"/> when
    /// this one answer is unavailable.
    /// </summary>
    Task<long?> TryGetIdleMillisecondsAsync();
}
