/*
 * Maps a class name to the matching Item-derived type in Item's own assembly, and falls back to
 * Item itself for any unknown name.
 */
using System.Collections.Generic;
using System.Linq;

namespace Ralnomex.Projects
{
    public static class Reflection
    {
        private static readonly Dictionary<string, System.Type> _typeLookup;

        static Reflection()
        {
            // Keys are case-sensitive simple names, and ToDictionary throws if two such types
            // share one.
            _typeLookup = typeof(Item).Assembly.GetTypes()
                .Where(x => typeof(Item).IsAssignableFrom(x))
                .ToDictionary(x => x.Name, x => x);
        }

        public static System.Type GetItemGroupContentTypeFromName(string name)
        {
            if (!_typeLookup.TryGetValue(name, out var type))
                return typeof(Item);

            return type;
        }
    }
}
