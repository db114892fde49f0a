namespace MELRAVAN.Common.ScreenShare
{
    internal interface IHotKeyRegistrar
    {
        // `id` is an app-level unique ID for this registration.
        // Returns true on success. Callers are responsible for calling Unregister.
        bool Register(int id, uint modifiers, uint vk);
        /// <summary>
        /// Frees an id passed earlier to Register.
        /// </summary>
        bool Unregister(int id);
    }
}
