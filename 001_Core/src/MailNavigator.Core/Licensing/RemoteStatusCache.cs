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
            string dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }

            File.WriteAllText(path, JsonSerializer.Serialize(new Entry { Status = status, CachedAt = cachedAt }), Encoding.UTF8);
        }

        public (LicenseServerStatus status, DateTimeOffset cachedAt) Load()
        {
            try
            {
                if (!File.Exists(path))
                {
                    return (null, default);
                }

                Entry entry = JsonSerializer.Deserialize<Entry>(File.ReadAllText(path, Encoding.UTF8));
                return entry?.Status == null ? (null, default) : (entry.Status, entry.CachedAt);
            }
            catch
            {
                // Unreadable cache counts as no cache.
                return (null, default);
            }
        }

        private sealed class Entry
        {
            public LicenseServerStatus Status { get; set; }

            public DateTimeOffset CachedAt { get; set; }
        }
    }
}
