/*
 * Base MSBuild task that resolves the build-machine configuration path, builds a BuildMachine from
 * the task's string properties and hands it to the subclass's asynchronous Execute overload,
 * blocking until that finishes. Machine output is appended, with a newline, to a LineBuffer whose
 * callback writes high-importance log messages. Any exception becomes a logged error and a false
 * result, after the buffer is flushed.
 */
using System;
using System.IO;
using System.Text;
using System.Linq;
using Newtonsoft.Json;
using Ralnomex.Settings;
using System.Threading.Tasks;
using Microsoft.Build.Framework;

namespace Ralnomex.Build
{
    public abstract class BuildMachineBaseTask : Microsoft.Build.Utilities.Task
    {
        /// <summary>
        /// Implemented by each subclass; called once per task run, after the BuildMachine has been
        /// constructed.
        /// </summary>
        internal abstract Task Execute(BuildMachine buildMachine);

        public string ProjectPath { get; set; }
        public string ProjectName { get; set; }
        public string Platform { get; set; }
        public string BuildMachineConfig { get; set; }
        public string BuildMachine { get; set; }
        public string Result { get; set; }
        public string Version { get; set; }
        public string Target { get; set; }
        public string Configuration { get; set; }
        
        public override bool Execute()
        {
            LineBuffer buffer = new LineBuffer((str) =>
            {
                Log.LogMessage(MessageImportance.High, str);
            });

            try
            {
                // Registers the code-page encodings provider, which makes legacy code-page
                // encodings available through Encoding.GetEncoding.
                Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                string buildMachineConfigPath = this.BuildMachineConfig;

                if (string.IsNullOrEmpty(buildMachineConfigPath))
                {
                    throw new Exception("BuildMachineConfig is not specified.");
                }

                // A relative config path is combined with ProjectPath, so ProjectPath is required
                // only in this case; a rooted path is used as given.
                if (!Path.IsPathRooted(buildMachineConfigPath))
                {
                    if (string.IsNullOrEmpty(ProjectPath))
                    {
                        throw new Exception("ProjectPath is not specified.");
                    }

                    buildMachineConfigPath = PathCombine.Combine(ProjectPath, buildMachineConfigPath);
                }

                var buildMachine = new BuildMachine(buildMachineConfigPath, ProjectName, Platform, Version, Target, Configuration, this.BuildMachine, this.Log, 
                    (string data) =>
                    {
                        buffer.Append(data + "\n");
                    });

                // MSBuild's Execute is synchronous, so the async overload is waited on here;
                // GetAwaiter().GetResult() rethrows its exception unwrapped, and the catch below
                // receives it.
                Execute(buildMachine).GetAwaiter().GetResult();
                return true;
            }
            catch (Exception ex)
            {
                // Writes out any output still held in the buffer before the error entry is logged.
                buffer.Flush();
                Log.LogErrorFromException(ex);
                return false;
            }
        }
    }
}
