using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace Get.Common.Cache
{
	/// <summary>
	/// A dictionary kept in a JSON file: read from the file when created and written back on every
	/// change, so its entries survive a restart.
	/// </summary>
	public class SerializableCache<TKey, TValue>
	{
		private readonly string _path;
		private readonly object _lock = new object();
		private readonly Dictionary<TKey, TValue> _items;

		public SerializableCache(string path)
		{
			_path = path;
			_items = File.Exists(path)
				? JsonConvert.DeserializeObject<Dictionary<TKey, TValue>>(File.ReadAllText(path)) ?? new Dictionary<TKey, TValue>()
				: new Dictionary<TKey, TValue>();
		}

		public bool Contains(TKey key)
		{
			lock (_lock) return _items.ContainsKey(key);
		}

		public bool TryGetById(TKey key, out TValue value)
		{
			lock (_lock) return _items.TryGetValue(key, out value);
		}

		public void AddOrUpdate(TKey key, TValue value)
		{
			lock (_lock)
			{
				_items[key] = value;
				Save();
			}
		}

		public void Delete(TKey key)
		{
			lock (_lock)
			{
				if (_items.Remove(key))
					Save();
			}
		}

		private void Save() => File.WriteAllText(_path, JsonConvert.SerializeObject(_items, Formatting.Indented));
	}
}
