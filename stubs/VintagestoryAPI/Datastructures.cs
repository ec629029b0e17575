// Plain stand-in for Vintage Story: tree attributes, and the synced tree of watched attributes. Not the game.
using System;
using System.Collections.Generic;

namespace Vintagestory.API.Datastructures
{
    public interface IAttribute { }

    public class JsonObject { }

    public class TreeAttribute
    {
        public readonly Dictionary<string, object> Values = new Dictionary<string, object>();

        private T Get<T>(string key, T defaultValue) => Values.TryGetValue(key, out object v) && v is T t ? t : defaultValue;
        public bool GetBool(string key, bool defaultValue = false) => Get(key, defaultValue);
        public int GetInt(string key, int defaultValue = 0) => Get(key, defaultValue);
        public float GetFloat(string key, float defaultValue = 0) => Get(key, defaultValue);
        public long GetLong(string key, long defaultValue = 0) => Get(key, defaultValue);
        public string GetString(string key) => Get<string>(key, null);
        public TreeAttribute GetTreeAttribute(string key) => Get<TreeAttribute>(key, null);
        public void SetAttribute(string key, object value) => Values[key] = value;
        public void SetBool(string key, bool value) => Values[key] = value;
        public void SetInt(string key, int value) => Values[key] = value;
        public void SetFloat(string key, float value) => Values[key] = value;
        public void SetLong(string key, long value) => Values[key] = value;
        public void SetString(string key, string value) => Values[key] = value;
        public bool HasAttribute(string key) => Values.ContainsKey(key);
        public void RemoveAttribute(string key) => Values.Remove(key);
    }

    // Paths marked dirty are sent to the clients' copies, whose listeners then fire.
    public class SyncedTreeAttribute : TreeAttribute
    {
        public readonly HashSet<string> DirtyPaths = new HashSet<string>();
        private readonly List<KeyValuePair<string, Action>> listeners = new List<KeyValuePair<string, Action>>();

        /// <summary>
        /// In this stub marking a path only records it, and nothing reaches a client copy until
        /// ReceiveFrom is called, unlike the game, which sends dirty watched attributes to clients
        /// on its own.
        /// </summary>
        public void MarkPathDirty(string path) => DirtyPaths.Add(path);
        public void RegisterModifiedListener(string path, Action listener) => listeners.Add(new KeyValuePair<string, Action>(path, listener));
        public void UnregisterListener(Action listener) => listeners.RemoveAll(l => l.Value == listener);

        public void ReceiveFrom(SyncedTreeAttribute source, IEnumerable<string> paths)
        {
            foreach (string path in paths)
            {
                if (source.Values.TryGetValue(path, out object value)) Values[path] = value;
                else Values.Remove(path);
            }
            foreach (string path in paths)
            {
                foreach (var listener in listeners.ToArray()) if (listener.Key == path) listener.Value();
            }
        }
    }
}
