using System.Collections.Generic;
using System.Linq;

namespace Ralnomex.Projects
{
    public static class Reflection
    {
        private static readonly Dictionary<string, System.Type> _typelookup;

        static Reflection()
        {
            // Keyed by simple type name, so two Item subclasses sharing a name make ToDictionary
            // throw.
            _typelookup = typeof(Item).Assembly.GetTypes()
                .Where(x => typeof(Item).IsAssignableFrom(x))
                .ToDictionary(x => x.Name, x => x);
        }

        public static System.Type GetItemGroupContentTypeFromName(string name)
        {
            // Unknown names fall back to plain Item.
            if (!_typelookup.TryGetValue(name, out var ret))
                return typeof(Item);

            return ret;
        }
    }
}
