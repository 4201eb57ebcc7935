// Stands in for XNA's Xbox storage device: one device, a folder on disk (AVATARARENA_STORAGE, else LocalApplicationData/AvatarArenaAction).
using System;
using System.IO;
using Microsoft.Xna.Framework.GamerServices;

namespace Microsoft.Xna.Framework.Storage
{
    public sealed class StorageDevice
    {
        StorageDevice()
        {
        }

        /// <summary>
        /// Always true in this stub; in XNA it reports whether the device is still connected.
        /// </summary>
        public bool IsConnected { get { return true; } }

        public static IAsyncResult BeginShowSelector(AsyncCallback callback, object state)
        {
            return CompletedAsyncResult.Complete(new StorageDevice(), callback, state);
        }

        /// <summary>
        /// The player is ignored here, unlike XNA, which makes the selection for that player.
        /// </summary>
        public static IAsyncResult BeginShowSelector(PlayerIndex player, AsyncCallback callback, object state)
        {
            return BeginShowSelector(callback, state);
        }

        public static StorageDevice EndShowSelector(IAsyncResult result)
        {
            return (StorageDevice)CompletedAsyncResult.End(result);
        }

        public IAsyncResult BeginOpenContainer(string displayName, AsyncCallback callback, object state)
        {
            string root = Environment.GetEnvironmentVariable("AVATARARENA_STORAGE");
            if (string.IsNullOrEmpty(root))
            {
                root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AvatarArenaAction");
            }
            string path = Path.Combine(root, displayName);
            Directory.CreateDirectory(path);
            return CompletedAsyncResult.Complete(new StorageContainer(path), callback, state);
        }

        public StorageContainer EndOpenContainer(IAsyncResult result)
        {
            return (StorageContainer)CompletedAsyncResult.End(result);
        }
    }
}
