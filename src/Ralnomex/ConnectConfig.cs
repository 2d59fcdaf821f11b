/*
 * Holds the settings that describe one machine to connect to, as plain settable properties.
 */
using System.Text;

namespace Ralnomex;

public class ConnectConfig
{
    public string Name { get; set; }
    public bool IsEmulator { get; set; }
    public string Serial { get; set; }
    public string Device { get; set; }
    public string Configuration { get; set; }
    public MachineOS OS { get; set; }
    public MachineType Type { get; set; }
    public string Host { get; set; }
    public string UserName { get; set; }
    public string Password { get; set; }
    public string Identity { get; set; }
    public string Encoding { get; set; }

    /// <summary>
    /// Only Type and OS get defaults, Local and Linux; the strings start null and IsEmulator false.
    /// </summary>
    public ConnectConfig()
    {
        Type = MachineType.Local;
        OS = MachineOS.Linux;
    }
}
