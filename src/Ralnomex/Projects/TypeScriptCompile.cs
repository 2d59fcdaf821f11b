/*
 * A TypeScriptCompile item exposing SubType and DependentUpon metadata as strings; it can only be
 * built from an include value.
 */
namespace Ralnomex.Projects
{
    public class TypeScriptCompile : Item
    {
        public string SubType
        {
            get => GetMetadataValue("SubType");
            set => AddOrUpdateMetadataValue(value, "SubType");
        }
        public string DependentUpon
        {
            get => GetMetadataValue("DependentUpon");
            set => AddOrUpdateMetadataValue(value, "DependentUpon");
        }

        public TypeScriptCompile(string include) : base(include)
        {
        }
    }
}
