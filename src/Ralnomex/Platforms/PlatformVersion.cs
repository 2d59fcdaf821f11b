namespace Ralnomex.Platforms
{
    /// <summary>
    /// A version of a platform and the targets it builds for.
    /// </summary>
    internal class PlatformVersion
    {
        public string Version { get; set; } = "";
        public List<string> Targets { get; set; } = new();
    }
}
