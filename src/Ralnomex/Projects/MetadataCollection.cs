using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Ralnomex.Projects
{
    /// <summary>
    /// The metadata of an element, as it stands in the file when enumerated.
    /// </summary>
    public class MetadataCollection : IEnumerable<Property>
    {
        private readonly ProjectChildElement _owner;

        public MetadataCollection(ProjectChildElement owner)
        {
            _owner = owner;
        }

        public IEnumerator<Property> GetEnumerator()
            => _owner.Element.Elements().Select(element => new Property(element)).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator()
            => GetEnumerator();
    }
}
