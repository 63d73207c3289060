// Stand-in of the Get.Common.Cache library, written from the plug-in's calls: a keyed store that
// loads its JSON file when it exists and saves it after each change.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace Get.Common.Cache
{
    public class SerializableCache<TKey, TValue>
    {
        private readonly string _path;
        private readonly Formatting _formatting;
        private readonly JsonSerializerSettings _settings;
        private readonly Dictionary<TKey, TValue> _items = new Dictionary<TKey, TValue>();

        /// <summary>Tells what the cache did: loads, saves and their failures.</summary>
        public event Action<string> OnLog;

        public SerializableCache(string path, Formatting formatting, JsonSerializerSettings settings = null)
        {
            _path = path;
            _formatting = formatting;
            _settings = settings ?? new JsonSerializerSettings();
            if (File.Exists(path))
                _items = JsonConvert.DeserializeObject<Dictionary<TKey, TValue>>(File.ReadAllText(path), _settings) ?? _items;
        }

        public IEnumerable<TValue> Items { get { lock (_items) return _items.Values.ToList(); } }

        public void AddOrUpdate(TKey key, TValue value) => Change(() => _items[key] = value, $"AddOrUpdate {key}");

        public void Delete(TKey key) => Change(() => _items.Remove(key), $"Delete {key}");

        public void Clear() => Change(() => _items.Clear(), "Clear");

        public bool Contains(TKey key) { lock (_items) return _items.ContainsKey(key); }

        public bool TryGetById(TKey key, out TValue value) { lock (_items) return _items.TryGetValue(key, out value); }

        public TValue GetById(TKey key) { lock (_items) return _items[key]; }

        private void Change(Action change, string what)
        {
            lock (_items)
            {
                change();
                File.WriteAllText(_path, JsonConvert.SerializeObject(_items, _formatting, _settings));
            }
            OnLog?.Invoke($"{what}: saved {_path}");
        }
    }
}
