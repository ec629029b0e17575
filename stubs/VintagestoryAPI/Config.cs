// Plain stand-in for Vintage Story: global constants and the translations the host loads from the mod's lang files.
using System.Collections.Generic;

namespace Vintagestory.API.Config
{
    public static class GlobalConstants
    {
        public const int ChunkSize = 32;
    }

    public static class Lang
    {
        public static readonly Dictionary<string, string> Entries = new Dictionary<string, string>();
        public static string Get(string key, params object[] args) => Entries.TryGetValue(key, out string value) ? string.Format(value, args) : key;
    }
}
