namespace MELRAVAN.Common.ScreenShare
{
    /// <summary>
    /// Modifier keys held with a remote key event.
    /// </summary>
    public readonly struct KeyboardModifiers
    {
        public KeyboardModifiers(bool ctrl, bool shift, bool alt, bool meta)
        {
            Ctrl = ctrl;
            Shift = shift;
            Alt = alt;
            Meta = meta;
        }

        public bool Ctrl { get; }
        public bool Shift { get; }
        public bool Alt { get; }
        public bool Meta { get; }
    }
}
