using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Collections.Concurrent;
using System.IO;

namespace CommonAPI
{
    /// <summary>
    /// Reads and rewrites one JSON state file (Newtonsoft, indented, enums as strings). Calls on
    /// the same path are serialised by a lock shared by every writer of that path.
    /// </summary>
    public class JsonWriter<T> where T : new()
    {
        private static readonly JsonSerializerSettings s_settings = new JsonSerializerSettings
        {
            Formatting = Formatting.Indented,
            Converters = { new StringEnumConverter() }
        };

        private readonly string m_path;

        public JsonWriter(string path)
        {
            m_path = Path.GetFullPath(path);
        }

        /// <summary>The file's content, or a new T when the file is missing or empty.</summary>
        public T Read()
        {
            lock (JsonFileLocks.For(m_path))
            {
                return ReadUnlocked();
            }
        }

        /// <summary>Reads the file (or a new T), applies the change and writes it back.</summary>
        public void Update(Action<T> update)
        {
            lock (JsonFileLocks.For(m_path))
            {
                T value = ReadUnlocked();
                update(value);
                Directory.CreateDirectory(Path.GetDirectoryName(m_path));
                File.WriteAllText(m_path, JsonConvert.SerializeObject(value, s_settings));
            }
        }

        private T ReadUnlocked()
        {
            if (!File.Exists(m_path)) return new T();
            string json = File.ReadAllText(m_path);
            if (string.IsNullOrWhiteSpace(json)) return new T();
            var value = JsonConvert.DeserializeObject<T>(json, s_settings);
            return value == null ? new T() : value;
        }
    }

    /// <summary>One lock object per full file path, shared across every JsonWriter&lt;T&gt;.</summary>
    internal static class JsonFileLocks
    {
        private static readonly ConcurrentDictionary<string, object> s_locks =
            new ConcurrentDictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public static object For(string fullPath) => s_locks.GetOrAdd(fullPath, _ => new object());
    }
}
