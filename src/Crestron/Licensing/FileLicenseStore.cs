/*
 * Four implementations of one key/value contract: Get returns null for an absent key, and Set
 * stores a null value as an empty string. MemoryLicenseStore keeps values in a locked dictionary.
 * FileLicenseStore mirrors a dictionary loaded once from a text file and rewrites the whole file
 * on every Set. CrestronDataStoreLicenseStore forwards to the processor's data store through
 * reflected methods found by TryCreate, and SafeLicenseStore wraps any store with an in-memory
 * layer that answers first and turns inner exceptions into log lines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace EvvoNia.Crestron.Licensing
{
    /// <summary>
    /// In-memory, for tests and non-Crestron hosts. Not persistent.
    /// </summary>
    public sealed class MemoryLicenseStore : ILicenseStore
    {
        /// <summary>
        /// The dictionary itself is the lock object for both methods; keys compare ordinally, so
        /// case matters.
        /// </summary>
        private readonly Dictionary<string, string> _values =
            new Dictionary<string, string>(StringComparer.Ordinal);

        public string Get(string key)
        {
            lock (_values)
            {
                return _values.TryGetValue(key, out string value) ? value : null;
            }
        }

        public void Set(string key, string value)
        {
            lock (_values)
            {
                _values[key] = value ?? string.Empty;
            }
        }
    }

    /// <summary>
    /// Text file of key=value lines. Each value is Base64 of UTF-8.
    /// Writes go through a sibling file and a move.
    /// </summary>
    public sealed class FileLicenseStore : ILicenseStore
    {
        private readonly string _path;
        private readonly object _lock = new object();
        /// <summary>
        /// Null until the first Get or Set loads the file. From then on it is the only source for
        /// reads, so changes made to the file by anything else are not seen.
        /// </summary>
        private Dictionary<string, string> _values;

        public FileLicenseStore(string path)
        {
            _path = path;
        }

        public string Get(string key)
        {
            lock (_lock)
            {
                Load();
                return _values.TryGetValue(key, out string value) ? value : null;
            }
        }

        public void Set(string key, string value)
        {
            lock (_lock)
            {
                // Loading first keeps the entries already on disk, because the whole file is
                // regenerated from this dictionary. The in-memory value is updated before any I/O,
                // so if the write below throws, later Gets still return the new value.
                Load();
                _values[key] = value ?? string.Empty;
                var sb = new StringBuilder();
                foreach (KeyValuePair<string, string> pair in _values)
                {
                    // Each line is the key, '=', and the Base64 of the UTF-8 value. For example,
                    // key LICENSE with value "abc" is written as "LICENSE=YWJj", and newlines or
                    // '=' inside values cannot break the line format.
                    sb.Append(pair.Key).Append('=').Append(Convert.ToBase64String(Encoding.UTF8.GetBytes(pair.Value))).Append('\n');
                }
                string directory = Path.GetDirectoryName(_path);
                if (!string.IsNullOrEmpty(directory))
                {
                    // CreateDirectory does nothing when the folder already exists.
                    Directory.CreateDirectory(directory);
                }
                string fileTmp = _path + ".tmp";
                File.WriteAllText(fileTmp, sb.ToString());
                // File.Move throws when the target exists, so the old file is deleted before the
                // temporary file is moved into place.
                if (File.Exists(_path))
                {
                    File.Delete(_path);
                }
                File.Move(fileTmp, _path);
            }
        }

        private void Load()
        {
            if (_values != null)
            {
                return;
            }
            // The dictionary is created before the file check, so a missing file still counts as
            // loaded and is not looked for again.
            _values = new Dictionary<string, string>(StringComparer.Ordinal);
            if (!File.Exists(_path))
            {
                return;
            }
            foreach (string line in File.ReadAllLines(_path))
            {
                // Splitting at the first '=' leaves any Base64 padding in the value intact. A line
                // without '=' or with an empty key is skipped.
                int eq = line.IndexOf('=');
                if (eq <= 0)
                {
                    continue;
                }
                try
                {
                    // When a key appears on several lines, the last line's value is kept.
                    _values[line.Substring(0, eq)] = Encoding.UTF8.GetString(Convert.FromBase64String(line.Substring(eq + 1)));
                }
                catch (FormatException)
                {
                    // A corrupt entry is ignored.
                }
            }
        }
    }

    /// <summary>
    /// The key/value store of Crestron processors. Resolved by reflection:
    /// Crestron.SimplSharp.CrestronDataStore only exists on the processor. A status code of 0
    /// is success.
    /// </summary>
    public sealed class CrestronDataStoreLicenseStore : ILicenseStore
    {
        private const string TypeName = "Crestron.SimplSharp.CrestronDataStore.CrestronDataStoreStatic";

        private readonly System.Reflection.MethodInfo _get;
        private readonly System.Reflection.MethodInfo _set;
        private readonly System.Reflection.MethodInfo _flush;

        private CrestronDataStoreLicenseStore(
            System.Reflection.MethodInfo get,
            System.Reflection.MethodInfo set,
            System.Reflection.MethodInfo flush)
        {
            _get = get;
            _set = set;
            _flush = flush;
        }

        /// <summary>Null when CrestronDataStore is not available on this host.</summary>
        public static CrestronDataStoreLicenseStore TryCreate(Action<string> log)
        {
            try
            {
                Type type = HostReflection.FindType(TypeName);
                if (type == null)
                {
                    return null;
                }
                // InitCrestronDataStore and Flush are looked up as parameterless methods and are
                // optional; only the get and set methods are required.
                System.Reflection.MethodInfo init = type.GetMethod("InitCrestronDataStore",
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static, null, Type.EmptyTypes, null);
                System.Reflection.MethodInfo get = type.GetMethod("GetLocalStringValue",
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                System.Reflection.MethodInfo set = type.GetMethod("SetLocalStringValue",
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                System.Reflection.MethodInfo flush = type.GetMethod("Flush",
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static, null, Type.EmptyTypes, null);
                if (get == null || set == null)
                {
                    return null;
                }
                // The init status is only logged, not checked, so the store is returned even when
                // init reports an error.
                object error = init?.Invoke(null, null);
                log?.Invoke("CrestronDataStore init: " + error);
                return new CrestronDataStoreLicenseStore(get, set, flush);
            }
            catch (Exception ex)
            {
                log?.Invoke("CrestronDataStore unavailable: " + ex.Message);
                return null;
            }
        }

        public string Get(string key)
        {
            // The second slot is the out parameter; reflection copies the out value back into
            // args[1] after the call.
            var args = new object[] { key, null };
            object error = _get.Invoke(null, args);
            if (!IsSuccess(error))
            {
                return null;
            }
            // An out value that is not a string also yields null.
            return args[1] as string;
        }

        public void Set(string key, string value)
        {
            // Throws on failure.
            object error = _set.Invoke(null, new object[] { key, value ?? string.Empty });
            if (!IsSuccess(error))
            {
                throw new InvalidOperationException("CrestronDataStore set '" + key + "' failed: " + error);
            }
            // When Flush is present it runs after each successful write, and its result is
            // ignored.
            _flush?.Invoke(null, null);
        }

        private static bool IsSuccess(object cdsError)
        {
            // Null counts as success. Otherwise the boxed status, an enum or an integer, is
            // converted to int, and only 0 passes.
            return cdsError == null || Convert.ToInt32(cdsError) == 0;
        }
    }

    /// <summary>
    /// Shields the licensing from a store that throws: a read that fails is indistinguishable
    /// from a nonexistent value, and a value kept in memory survives a failed write.
    /// </summary>
    internal sealed class SafeLicenseStore : ILicenseStore
    {
        private readonly ILicenseStore _inner;
        private readonly Action<string> _log;
        /// <summary>
        /// Entries here shadow the inner store for reads. They come only from Set, so values read
        /// from the inner store are never cached.
        /// </summary>
        private readonly MemoryLicenseStore _cache = new MemoryLicenseStore();

        public SafeLicenseStore(ILicenseStore inner, Action<string> log)
        {
            _inner = inner;
            _log = log;
        }

        public string Get(string key)
        {
            string cached = _cache.Get(key);
            // The cache stores a null value as an empty string, so a key that has been Set is
            // answered here from then on, even if it was set to null.
            if (cached != null)
            {
                return cached;
            }
            try
            {
                return _inner.Get(key);
            }
            catch (Exception ex)
            {
                _log?.Invoke("License store read failed (" + key + "): " + ex.Message);
                return null;
            }
        }

        public void Set(string key, string value)
        {
            // Writing the cache before the inner store means a failed inner write still leaves the
            // value readable through this wrapper for its lifetime.
            _cache.Set(key, value);
            try
            {
                _inner.Set(key, value);
            }
            catch (Exception ex)
            {
                _log?.Invoke("License store write failed (" + key + "): " + ex.Message);
            }
        }
    }
}
