using System.Xml.Linq;

namespace Ralnomex.Projects
{
    /// <summary>
    /// A property or metadata element: its name and value.
    /// </summary>
    public class Property
    {
        private readonly XElement _element;

        public Property(XElement element)
        {
            _element = element;
        }

        public string Name => _element.Name.LocalName;

        public string Value
        {
            get => _element.Value;
            set => _element.Value = value;
        }
    }
}
