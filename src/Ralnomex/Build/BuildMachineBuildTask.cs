/*
 * MSBuild task that copies its settings onto a BuildMachine, runs Build over the input items and
 * records the returned lines in a result file. Items become SyncItems relative to the current
 * directory, sorted by destination path, and the machine's outputs are exposed as the Outputs item
 * array. The old result file is deleted before building, so a run that throws partway leaves no
 * result file, which is the file BuildMachineCleanTask reads.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Build.Framework;

namespace Ralnomex.Build
{
    public class BuildMachineBuildTask : BuildMachineBaseTask
    { 
        public string OutputPath { get; set; }
        public string InstallPackages { get; set; }
        public string BuildScripts { get; set; }

        public ITaskItem[] Items { get; set; }

        [Output]
        public ITaskItem[] Outputs { get; set; }

        public bool IsPublish { get; set; }
        public string SignCertFilePath { get; set; }
        public string SignKeyFilePath { get; set; }
        public string SignKeyPassphrase { get; set; }
        public string SignValidatorProfile { get; set; }
        public string PublishVersion { get; set; }

        internal override async Task Execute(BuildMachine buildMachine)
        {
            // With no items nothing happens: the old result file stays and Outputs is left unset.
            if (this.Items == null ||  this.Items.Length == 0)
            {
                return;
            }
            
            var resultFilePath = "";
            // Relative Result and OutputPath values are resolved against the process's current
            // directory, not against ProjectPath.
            var projectDirectory = Directory.GetCurrentDirectory();
            
            if (!string.IsNullOrEmpty(this.Result))
            {
                resultFilePath = PathCombine.Combine(projectDirectory, this.Result);
            }

            if (!string.IsNullOrEmpty(resultFilePath) && File.Exists(resultFilePath))
            {
                File.Delete(resultFilePath);
            }
            
            var outputPath = OutputPath;

            if (!Path.IsPathRooted(outputPath))
            {
                outputPath = PathCombine.Combine(projectDirectory, outputPath);
            }

            buildMachine.IsPublish = this.IsPublish;
            buildMachine.SignCertFilePath = this.SignCertFilePath;
            buildMachine.SignKeyFilePath = this.SignKeyFilePath;
            buildMachine.SignKeyPassphrase = this.SignKeyPassphrase;
            buildMachine.SignValidatorProfile = this.SignValidatorProfile;
            buildMachine.OutputPath = outputPath;
            buildMachine.InstallPackages = this.InstallPackages;
            buildMachine.BuildScripts = this.BuildScripts;
            // Init runs after every property has been set and receives PublishVersion; the clean
            // task calls it with null instead.
            buildMachine.Init(this.PublishVersion);

            // Sorting by DestinationPath gives Build the same order whatever order the items had
            // in the project.
            var results = await buildMachine.Build(this.Items.Select(item => new SyncItem(item, projectDirectory)).OrderBy(item => item.DestinationPath).ToArray());

            this.Outputs = buildMachine.Outputs.ToArray();

            if (!string.IsNullOrEmpty(resultFilePath))
            {
                var dir = Path.GetDirectoryName(resultFilePath);
                
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                // Each returned string becomes one line; the clean task later turns each line back
                // into a SyncItem.
                File.WriteAllLines(resultFilePath, results);
            }
        }
    }
}
