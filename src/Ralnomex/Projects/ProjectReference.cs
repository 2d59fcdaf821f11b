/*
 * Models a project-reference item whose Name, Project and Package metadata are read and written as
 * plain strings through the Item base helpers. It can wrap an existing XML node or be built from a
 * new include value.
 */
using System.Xml.Linq;

namespace Ralnomex.Projects
{
    public class ProjectReference : Item
    {
        public string Name
        {
            get => GetMetadataValue("Name");
            set => AddOrUpdateMetadataValue(value, "Name");
        }
        public string Project
        {
            get => GetMetadataValue("Project");
            set => AddOrUpdateMetadataValue(value, "Project");
        }
        public string Package
        {
            get => GetMetadataValue("Package");
            set => AddOrUpdateMetadataValue(value, "Package");
        }

        public ProjectReference(XNode node) : base(node) { }
        public ProjectReference(string include) : base(include) { }
    }
}
