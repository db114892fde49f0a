// Stand-in for the maker's Identity.Net library (no registry serves it), written from its callers.
using Microsoft.Extensions.DependencyInjection;

namespace Identity.Net.Mvvm
{
    /// <summary>
    /// Static access to the host's service provider (built by 006 App from a ServiceCollection).
    /// </summary>
    public static class ServiceLocator
    {
        private static IServiceProvider _provider;

        public static void Initialize(IServiceProvider provider)
        {
            _provider = provider ?? throw new ArgumentNullException(nameof(provider));
        }

        /// <summary>Throws when the locator is not initialized or nothing is registered for T.</summary>
        public static T Resolve<T>()
        {
            if (_provider == null)
                throw new InvalidOperationException("ServiceLocator is not initialized");
            return _provider.GetRequiredService<T>();
        }

        /// <summary>Null (default) when the locator is not initialized or nothing is registered for T.</summary>
        public static T TryResolve<T>()
        {
            return _provider == null ? default : _provider.GetService<T>();
        }
    }
}
