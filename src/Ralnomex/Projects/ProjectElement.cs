using System.Linq;
using System.Xml.Linq;

namespace Ralnomex.Projects
{
    /// <summary>
    /// An element of a project file. Attributes are read and written on the element itself.
    /// </summary>
    public class ProjectElement
    {
        internal XElement Element { get; }

        /// <summary>
        /// A new element, named after the class.
        /// </summary>
        protected ProjectElement()
        {
            Element = new XElement(GetType().Name);
        }

        public ProjectElement(XNode node)
        {
            Element = (XElement)node;
        }

        /// <summary>
        /// Level of the element in its file, the root being 1.
        /// </summary>
        public virtual int Depth => Element.Ancestors().Count() + 1;

        public string GetAttributeValue(string name)
            => Element.Attribute(name)?.Value;

        public void AddOrUpdateAttribute(string value, string name)
            => Element.SetAttributeValue(name, value);
    }
}
