/*
 * Wraps a target element whose Name, BeforeTargets and AfterTargets are XML attributes rather than
 * metadata, so they go through the attribute helpers. It can only be built from an existing node.
 */
using System.Xml.Linq;

namespace Ralnomex.Projects
{
    public class Target : ProjectElement
    {
        public override int Depth => 2;

        public string Name
        {
            get => GetAttributeValue("Name");
            set => AddOrUpdateAttribute(value, "Name");
        }
        public string BeforeTargets
        {
            get => GetAttributeValue("BeforeTargets");
            set => AddOrUpdateAttribute(value, "BeforeTargets");
        }
        public string AfterTargets
        {
            get => GetAttributeValue("AfterTargets");
            set => AddOrUpdateAttribute(value, "AfterTargets");
        }

        public Target(XNode node) : base(node)
        {
        }
    }
}
