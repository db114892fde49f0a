using System.Collections.Generic;

namespace MELRAVAN.Common.ScreenShare
{
    /// <summary>
    /// Windows of the app that ask the local user for consent (approval cards, end dialog). While
    /// any is registered, remote input is held back so a viewer cannot answer them.
    /// A handle pushed twice must be popped twice.
    /// </summary>
    public sealed class ConsentWindowRegistry
    {
        private readonly object _lock = new();
        private readonly List<nint> _windows = new();

        public bool HasAnyRegistered
        {
            get { lock (_lock) { return _windows.Count > 0; } }
        }

        public void Push(nint hwnd)
        {
            lock (_lock) { _windows.Add(hwnd); }
        }

        /// <summary>
        /// Removes one registration of the handle; an unknown handle is ignored.
        /// </summary>
        public void Pop(nint hwnd)
        {
            lock (_lock) { _windows.Remove(hwnd); }
        }
    }
}
