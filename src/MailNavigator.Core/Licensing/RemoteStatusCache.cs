using System;
using System.IO;
using System.Text;
using System.Text.Json;

namespace MailNavigator.Core.Licensing
{
    /// <summary>
    /// The last licence-server answer and when it was received, kept in one
    /// JSON file so the save gate can read it without the network.
    /// </summary>
    public sealed class RemoteStatusCache
    {
        private readonly string path;

        public RemoteStatusCache(string path)
        {
            this.path = path ?? throw new ArgumentNullException(nameof(path));
        }

        public void Save(LicenseServerStatus status, DateTimeOffset cachedAt)
        {
            // A bare file name has no directory part, so nothing is created and the file lands
            // relative to the current directory.
            string dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }

            // The whole file is replaced on each save; saving a null status writes an entry that
            // Load treats as no cache.
            File.WriteAllText(path, JsonSerializer.Serialize(new Entry { Status = status, CachedAt = cachedAt }), Encoding.UTF8);
        }

        /// <summary>
        /// The cached answer, read as <c>var (status, cachedAt) = cache.Load();</c>;
        /// a null status when there is none or it is unreadable.
        /// </summary>
        public Entry Load()
        {
            try
            {
                // A missing file, a JSON null and an entry without a status all come back as an
                // empty Entry with a default CachedAt.
                Entry entry = File.Exists(path) ? JsonSerializer.Deserialize<Entry>(File.ReadAllText(path, Encoding.UTF8)) : null;
                return entry?.Status == null ? new Entry() : entry;
            }
            catch
            {
                // Unreadable cache counts as no cache.
                return new Entry();
            }
        }

        // A class rather than a ValueTuple: the .NET Framework test host under
        // Mono loads its own System.ValueTuple, which netstandard2.0 signatures
        // would then bind to instead of mscorlib's.
        public sealed class Entry
        {
            public LicenseServerStatus Status { get; set; }

            public DateTimeOffset CachedAt { get; set; }

            public void Deconstruct(out LicenseServerStatus status, out DateTimeOffset cachedAt)
            {
                status = Status;
                cachedAt = CachedAt;
            }
        }
    }
}
