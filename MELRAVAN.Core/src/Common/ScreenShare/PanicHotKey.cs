using System;

namespace MELRAVAN.Common.ScreenShare
{
    /// <summary>
    /// Helpers for the End-Session panic binding: combo identifiers plus the WM_HOTKEY
    /// message-recognition logic.
    /// </summary>
    internal static class PanicHotKey
    {
        /// <summary>
        /// WM_HOTKEY carries the registration id in wParam, so this must match the id passed when
        /// registering.
        /// </summary>
        public const int Id = 0xC7E0; // 50944
        public const uint ModControl = 0x0002;
        public const uint ModShift = 0x0004;
        /// <summary>
        /// Ctrl+Shift; with VkE this gives the Ctrl+Shift+E combo.
        /// </summary>
        public const uint Modifiers = ModControl | ModShift;
        public const uint VkE = 0x45;
        public const int WmHotKey = 0x0312; // 786

        /// <summary>
        /// True when the windowproc message and wParam are the End-Session panic combo.
        /// </summary>
        public static bool IsEndSessionHotKeyMessage(int msg, IntPtr wParam)
            => msg == WmHotKey && wParam.ToInt32() == Id;

        /// <summary>
        /// Routes a WM_HOTKEY message to the supplied End-Session entry point if it matches. Caller
        /// owns the WndProc — this just centralises the message-recognition + dispatch logic.
        /// </summary>
        /// <returns>True if the message was handled and the caller should skip default processing.</returns>
        public static bool TryRouteWmHotKey(int msg, IntPtr wParam, Action openEndSessionModal)
        {
            // Checked before message matching, so a null callback throws even for messages that
            // are not the hot key.
            if (openEndSessionModal == null) throw new ArgumentNullException(nameof(openEndSessionModal));
            if (!IsEndSessionHotKeyMessage(msg, wParam)) return false;
            openEndSessionModal();
            return true;
        }
    }
}
