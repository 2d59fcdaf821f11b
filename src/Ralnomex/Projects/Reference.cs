/*
 * Represents a Reference item whose HintPath, Private and SpecificVersion metadata are exposed as
 * raw strings, not parsed into paths or booleans. They are read and written through the Item base
 * helpers, and the item can wrap an existing node or start from an include value.
 */
using System.Xml.Linq;

namespace Ralnomex.Projects
{
    public class Reference : Item
    {
        public string HintPath
        {
            get => GetMetadataValue("HintPath");
            set => AddOrUpdateMetadataValue(value, "HintPath");
        }
        public string Private
        {
            get => GetMetadataValue("Private");
            set => AddOrUpdateMetadataValue(value, "Private");
        }
        public string SpecificVersion
        {
            get => GetMetadataValue("SpecificVersion");
            set => AddOrUpdateMetadataValue(value, "SpecificVersion");
        }

        public Reference(XNode node) : base(node)
        {
        }
        public Reference(string include) : base(include)
        {
        }
    }
}
