// Stand-in for the expand_world_prefabs plug-in: registered under its GUID, with the key/value store that
// other mods read through Service.DataStorage.
using System.Collections.Generic;
using BepInEx;
namespace ExpandWorldPrefabs { [BepInPlugin("expand_world_prefabs", "Expand World Prefabs", "1.0.0")] public sealed class Plugin : BaseUnityPlugin { } }
namespace Service
{
    public static class DataStorage
    {
        private static readonly Dictionary<string, string> store = new Dictionary<string, string>();
        public static string GetValue(string key, string defaultValue) => store.TryGetValue(key, out string value) ? value : defaultValue;
        public static void SetValue(string key, string value) => store[key] = value;
    }
}
