namespace MailNavigator.Core.Licensing
{
    /// <summary>
    /// One storage slot for a small text blob (trial state, install id):
    /// a file, a registry value. Read returns null when the slot is empty.
    /// </summary>
    public interface ITrialStateBackend
    {
        string Name { get; }

        /// <summary>
        /// Returns null for an empty slot, so callers must treat null as absent rather than as an
        /// error.
        /// </summary>
        string Read();

        void Write(string blob);
    }
}
