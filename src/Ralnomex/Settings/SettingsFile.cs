using Newtonsoft.Json.Linq;

namespace Ralnomex.Settings
{
    /// <summary>
    /// The JSON settings file that a task's BuildMachineConfig parameter names: named lists of
    /// entries, such as "BuildMachine": [ { "Name": "local", "Type": "Local" } ].
    /// </summary>
    internal static class SettingsFile
    {
        internal static T? Find<T>(string path, string listName, string name) where T : ConnectConfig
        {
            var settings = JObject.Parse(File.ReadAllText(path));
            return settings[listName]?.ToObject<List<T>>()?.Find(item => item.Name == name);
        }
    }
}
