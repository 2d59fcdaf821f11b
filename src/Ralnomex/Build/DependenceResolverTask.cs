/*
 * MSBuild task that runs DependenceResolver over each input file, giving it the full paths of
 * referenced assemblies as a fallback source and logging its messages at high importance. Any
 * exception, including a missing Mono folder, is logged as an error and fails the task.
 */
using System;
using System.Linq;
using Microsoft.Build.Framework;

namespace Ralnomex.Build
{
    public class DependenceResolverTask : Microsoft.Build.Utilities.Task
    {
        public string MonoLibraryPath { get; set; }
        public ITaskItem[] FileItems { get; set; }
        public ITaskItem[] ReferencedAssemblies { get; set; }

        public override bool Execute()
        {
            // With no file items the task succeeds without checking for the Mono folder.
            if (this.FileItems == null)
            {
                return true;
            }
            
            try
            {
                var referencedAssemblies = this.ReferencedAssemblies?.Select(item => item.GetMetadata("FullPath")).ToList() ?? new();
                var dependence = new DependenceResolver(this.MonoLibraryPath, referencedAssemblies, (string text) =>
                {
                    Log.LogMessage(MessageImportance.High, text);
                });

                foreach (var item in this.FileItems)
                {
                    var path = item.GetMetadata("FullPath");

                    // Items whose FullPath metadata is empty are skipped.
                    if (!string.IsNullOrEmpty(path))
                    {
                        dependence.Resolve(path);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.LogErrorFromException(ex);
                return false;
            }

            return true;
        }
    }
}
