/*
 * Holds one shared drive of a site as a fixed record of id, share name, role, update time and lock
 * flag, plus one settable PersistedEnabled toggle.
 */
namespace MELRAVAN.Feature.Unas
{
    /// <summary>
    /// A shared drive of a site, identified by its cloud id.
    /// </summary>
    internal class ShareEntry : IMountableDrive
    {
        /// <summary>
        /// Volatile, so a toggle written on one thread is visible to readers on another thread.
        /// </summary>
        private volatile bool _persistedEnabled;

        public string Id { get; }
        public string ShareName { get; }
        public string Role { get; }
        public long UpdatedAt { get; }
        public bool Locked { get; }

        public bool PersistedEnabled
        {
            get => _persistedEnabled;
            set => _persistedEnabled = value;
        }

        public ShareEntry(string id, string shareName, string role, long updatedAt, bool locked)
        {
            Id = id;
            ShareName = shareName;
            Role = role;
            UpdatedAt = updatedAt;
            Locked = locked;
        }
    }
}
