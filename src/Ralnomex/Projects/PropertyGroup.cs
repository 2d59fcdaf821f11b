/*
 * Wraps a property group element and exposes its properties by name through thin calls to the base
 * metadata helpers. Both constructors also create a MetadataCollection view tied to this group.
 */
using System.Collections.Generic;
using System.Xml.Linq;

namespace Ralnomex.Projects
{
    public class PropertyGroup : ProjectChildElement
    {
        private readonly MetadataCollection _propertyCollection;

        public PropertyGroup() : base()
        {
            _propertyCollection = new MetadataCollection(this);
        }

        public PropertyGroup(XNode node) : base(node)
        {
            _propertyCollection = new MetadataCollection(this);
        }

        public bool HasProperty(string property)
            => HasMetadata(property);

        /// <summary>
        /// Returns null when the property is absent, because the lookup result is null-checked
        /// before Value is read.
        /// </summary>
        public string GetProperty(string property)
            => GetMetadata(property)?.Value;

        public List<Property> GetProperties(string property)
            => GetMetadatas(property);

        public void SetProperty(string property, string value)
            => SetMetadata(property, value);

        public void SetProperty(string property, string value, string condition)
            => SetMetadata(property, value, condition);

        public MetadataCollection Properties => _propertyCollection;
    }
}
