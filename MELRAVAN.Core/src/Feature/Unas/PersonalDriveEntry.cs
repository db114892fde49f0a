namespace MELRAVAN.Feature.Unas
{
    /// <summary>
    /// The site's personal drive. Its id is derived from the owning site id.
    /// </summary>
    internal class PersonalDriveEntry : IMountableDrive
    {
        /// <summary>
        /// Volatile so a toggle written on one thread is seen by readers on another without a lock.
        /// </summary>
        private volatile bool _persistedEnabled;

        public string Id { get; }
        public string ShareName { get; }
        public bool Enabled { get; }
        public bool Locked { get; }

        public bool PersistedEnabled
        {
            get => _persistedEnabled;
            set => _persistedEnabled = value;
        }

        public PersonalDriveEntry(string siteId, string shareName, bool enabled, bool locked)
        {
            // The "personal:" prefix keeps this id apart from shared drive ids, and one site
            // yields exactly one personal id.
            Id = "personal:" + siteId;
            ShareName = shareName;
            Enabled = enabled;
            Locked = locked;
        }
    }
}
