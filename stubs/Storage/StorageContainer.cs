// Stands in for XNA's Xbox storage container: a subfolder of the storage device's folder.
using System;
using System.IO;

namespace Microsoft.Xna.Framework.Storage
{
    public sealed class StorageContainer : IDisposable
    {
        readonly string path;

        internal StorageContainer(string path)
        {
            this.path = path;
        }

        public bool IsDisposed { get; private set; }

        void CheckNotDisposed()
        {
            if (IsDisposed)
            {
                throw new ObjectDisposedException("StorageContainer");
            }
        }

        string FullPath(string file)
        {
            CheckNotDisposed();
            // Any name with a folder part is refused in this stub. XNA's container accepts paths
            // into subfolders made with CreateDirectory.
            if (string.IsNullOrEmpty(file) || Path.GetFileName(file) != file || file == "." || file == "..")
            {
                throw new ArgumentException("Invalid file name: " + file);
            }
            return Path.Combine(path, file);
        }

        public string[] GetFileNames(string searchPattern)
        {
            CheckNotDisposed();
            string[] files = Directory.GetFiles(path, searchPattern);
            for (int i = 0; i < files.Length; i++)
            {
                files[i] = Path.GetFileName(files[i]);
            }
            return files;
        }

        public bool FileExists(string file)
        {
            return File.Exists(FullPath(file));
        }

        public Stream CreateFile(string file)
        {
            return File.Create(FullPath(file));
        }

        public Stream OpenFile(string file, FileMode fileMode)
        {
            return File.Open(FullPath(file), fileMode);
        }

        public Stream OpenFile(string file, FileMode fileMode, FileAccess fileAccess)
        {
            return File.Open(FullPath(file), fileMode, fileAccess);
        }

        public void DeleteFile(string file)
        {
            File.Delete(FullPath(file));
        }

        public void Dispose()
        {
            IsDisposed = true;
        }
    }
}
