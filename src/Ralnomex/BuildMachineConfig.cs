/*
 * Extends the connection settings with a projects path and a dictionary of named property values.
 */
using System.Collections.Generic;

namespace Ralnomex
{
    internal class BuildMachineConfig : ConnectConfig
    {
        public string ProjectsPath { get; set; }
        public Dictionary<string, object> Properties { get; set; }
    }
}
