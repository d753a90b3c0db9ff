using System;
using System.IO;

namespace JalraDex
{
    /// <summary>
    /// The game's local files, all in the one folder given to the constructor.
    /// </summary>
    public class FileManager
    {
        readonly string folder;

        public FileManager(string folder)
        {
            this.folder = folder;
        }

        /// <summary>
        /// In UTC. A file that isn't there gives 1601-01-01, older than any blob, so the blob is
        /// fetched.
        /// </summary>
        public DateTime GetLastWriteTime(string name)
        {
            return File.GetLastWriteTimeUtc(Path.Combine(folder, name));
        }

        public void writeToFile(string name, IBinarizable data)
        {
            using (var writer = new BinaryWriter(File.Create(Path.Combine(folder, name))))
            {
                data.Binarize(writer);
            }
        }

        public void writeToFile(string name, byte[] data)
        {
            File.WriteAllBytes(Path.Combine(folder, name), data);
        }

        public byte[] readFromFile(string name)
        {
            return File.ReadAllBytes(Path.Combine(folder, name));
        }

        public void DeleteFile(string name)
        {
            File.Delete(Path.Combine(folder, name));
        }
    }
}
