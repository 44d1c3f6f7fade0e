// Stand-in for the processor's CrestronDataStore, part of the stand-in for the platform that
// loads the driver. The driver reaches it by reflection (CrestronDataStoreLicenseStore); it keeps
// its values in a file under the host's DATA_DIR, so a restart finds them again.
using System.IO;
using EvvoNia.Crestron.Licensing;

namespace Crestron.SimplSharp.CrestronDataStore
{
    public static class CrestronDataStoreStatic
    {
        public const int Success = 0;
        public const int NotInitialized = 1;
        public const int NotFound = 2;
        public const string FileName = "CrestronDataStore.txt";

        private static FileLicenseStore _store;

        /// <summary>The folder of the store file; the host sets it before it creates the driver.</summary>
        public static string DataDirectory { get; set; }

        public static int InitCrestronDataStore()
        {
            if (string.IsNullOrEmpty(DataDirectory))
            {
                return NotInitialized;
            }

            _store = new FileLicenseStore(Path.Combine(DataDirectory, FileName));
            return Success;
        }

        public static int GetLocalStringValue(string key, out string value)
        {
            FileLicenseStore store = _store;
            value = store?.Get(key);
            return store == null ? NotInitialized : value == null ? NotFound : Success;
        }

        public static int SetLocalStringValue(string key, string value)
        {
            FileLicenseStore store = _store;
            if (store == null)
            {
                return NotInitialized;
            }

            store.Set(key, value);
            return Success;
        }

        /// <summary>The file is written at every set, so there is nothing left to write.</summary>
        public static int Flush()
        {
            return _store == null ? NotInitialized : Success;
        }
    }
}
