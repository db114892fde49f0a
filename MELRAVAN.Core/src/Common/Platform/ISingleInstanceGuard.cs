/*
 * Tries to take a named single-instance hold; args from a later launch arrive through
 * SecondInstanceArgs, and the guard is IDisposable.
 */
using System;

namespace MELRAVAN.Common.Platform
{
    public interface ISingleInstanceGuard : IDisposable
    {
        bool TryAcquire(string uniqueName, string[] args);

        event Action<string[]> SecondInstanceArgs;
    }
}
