using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Ralnomex.Projects
{
    /// <summary>
    /// An element whose metadata, or properties, are its child elements, in the file's namespace.
    /// </summary>
    public class ProjectChildElement : ProjectElement
    {
        public ProjectChildElement() : base()
        {
        }

        public ProjectChildElement(XNode node) : base(node)
        {
        }

        private XName MetadataName(string name)
            => Element.Name.Namespace + name;

        public bool HasMetadata(string name)
            => Element.Element(MetadataName(name)) != null;

        public Property GetMetadata(string name)
            => GetMetadatas(name).FirstOrDefault();

        public List<Property> GetMetadatas(string name)
            => Element.Elements(MetadataName(name)).Select(element => new Property(element)).ToList();

        public void SetMetadata(string name, string value)
            => SetMetadata(name, value, null);

        /// <summary>
        /// Sets the metadata that carries this condition, adding it when there is none; a null
        /// value removes it.
        /// </summary>
        public void SetMetadata(string name, string value, string condition)
        {
            var element = Element.Elements(MetadataName(name)).FirstOrDefault(e => e.Attribute("Condition")?.Value == condition);
            if (value == null)
            {
                element?.Remove();
                return;
            }
            if (element == null)
            {
                element = new XElement(MetadataName(name));
                Element.Add(element);
            }
            element.Value = value;
            element.SetAttributeValue("Condition", condition);
        }
    }
}
