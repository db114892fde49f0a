namespace MELRAVAN.Common.ScreenShare
{
    /// <summary>
    /// Fallback registrar that does nothing. Returns true so callers proceed optimistically.
    /// </summary>
    internal sealed class NoOpHotKeyRegistrar : IHotKeyRegistrar
    {
        /// <summary>
        /// Reports success, so the caller treats the binding as registered even though no key is
        /// bound.
        /// </summary>
        public bool Register(int id, uint modifiers, uint vk) => true;
        public bool Unregister(int id) => true;
    }
}
