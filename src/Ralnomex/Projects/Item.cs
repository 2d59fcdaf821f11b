using System.Xml.Linq;

namespace Ralnomex.Projects
{
    /// <summary>
    /// An item of an item group, such as &lt;Reference Include="x" /&gt;.
    /// </summary>
    public class Item : ProjectChildElement
    {
        public Item(XNode node) : base(node)
        {
        }

        public Item(string include) : base()
        {
            AddOrUpdateAttribute(include, "Include");
        }

        public string GetMetadataValue(string name)
            => GetMetadata(name)?.Value;

        public void AddOrUpdateMetadataValue(string value, string name)
            => SetMetadata(name, value);
    }
}
