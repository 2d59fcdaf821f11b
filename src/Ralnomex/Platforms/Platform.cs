using Newtonsoft.Json;
using Ralnomex.Settings;

namespace Ralnomex.Platforms
{
    /// <summary>
    /// A platform read from its platform.json: its versions with their targets, and the scripts
    /// that build on it, each a list of lines.
    /// </summary>
    internal class Platform
    {
        public string Id { get; set; } = "";
        public Dictionary<string, PlatformVersion> Versions { get; set; } = new();
        public Dictionary<string, string[]> Scripts { get; set; } = new();

        public static Platform Load(string path)
        {
            return JsonConvert.DeserializeObject<Platform>(File.ReadAllText(path))!;
        }

        public string? GetScript(string name)
        {
            return Scripts.TryGetValue(name, out var lines) ? string.Join("\n", lines) : null;
        }

        /// <summary>
        /// The entry named id in the list name of the settings file, or null.
        /// </summary>
        public BuildMachineConfig? GetConnectProperty(string name, string id, string configFilePath)
        {
            return SettingsFile.Find<BuildMachineConfig>(configFilePath, name, id);
        }
    }
}
