/*
 * Keeps a single text blob in one file at a fixed path, as one storage slot behind
 * ITrialStateBackend. Read returns null when the file is missing or cannot be read. Write creates
 * the parent directory if needed, then overwrites the whole file as UTF-8. Any failure in either
 * direction is swallowed rather than thrown.
 */
using System;
using System.IO;
using System.Text;

namespace MailNavigator.Core.Licensing
{
    public sealed class FileTrialStateBackend : ITrialStateBackend
    {
        private readonly string _path;

        public FileTrialStateBackend(string path)
        {
            _path = path ?? throw new ArgumentNullException(nameof(path));
        }

        /// <summary>
        /// The "file:" prefix tells this slot apart from other backends when names are shown or
        /// logged.
        /// </summary>
        public string Name => "file:" + _path;

        public string Read()
        {
            try
            {
                return File.Exists(_path) ? File.ReadAllText(_path, Encoding.UTF8) : null;
            }
            catch
            {
                return null;
            }
        }

        public void Write(string blob)
        {
            try
            {
                var dir = Path.GetDirectoryName(_path);
                // A bare file name has an empty directory part, so no directory is created and the
                // write goes to the working directory.
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                File.WriteAllText(_path, blob, Encoding.UTF8);
            }
            catch
            {
                // Losing this slot isn't fatal; other slots can still hold the id.
            }
        }
    }
}
