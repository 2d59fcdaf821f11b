/*
 * Small shared types for machine code: a text log callback and two enums.
 */
namespace Ralnomex
{
    public delegate void LogAction(string text);

    public enum MachineOS
    {
        Linux,
        Mac,
        Windows
    }

    public enum MachineType
    {
        RemoteSSH,
        Local,
        RemoteRalnomex
    }
}
