using System;
using System.Linq;
using System.Threading.Tasks;
using Windows.Storage;

namespace Utilities
{
    public static class FileHandler
    {
        public static BackgroundFileProcessor Processor { get; } = new BackgroundFileProcessor();

        // The MIZ-21C folder on the first USB drive, opened or made; null when no drive is there.
        public static async Task<StorageFolder> GetUSBRootAsync()
        {
            var drive = (await KnownFolders.RemovableDevices.GetFoldersAsync()).FirstOrDefault();
            return drive == null ? null : await GetFolderAsync(drive, "MIZ-21C");
        }

        public static async Task<StorageFolder> GetFolderAsync(StorageFolder parent, string name)
        {
            return await parent.CreateFolderAsync(name, CreationCollisionOption.OpenIfExists);
        }
    }
}
