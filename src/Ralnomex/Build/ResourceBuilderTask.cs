/*
 * MSBuild task that compiles each resource folder item into a .crcc file with ResourceBuilder,
 * which is given Defines, and returns the written files as ResourceItems. A folder named ui.qrc
 * produces ui.crcc, written to OutputPath or, when that is unset, to the folder's parent. A
 * missing folder stops the task with an error, while an exception building one folder is logged as
 * an error and the loop continues, leaving the task result true.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Build.Framework;
using System.Collections.Generic;

namespace Ralnomex.Build
{
    public class ResourceBuilderTask : Microsoft.Build.Utilities.Task
    {
        public string ProjectDir { get; set; }
        public string OutputPath { get; set; }
        public string Defines { get; set; }
        public ITaskItem[] Items { get; set; }

        [Output]
        public ITaskItem[] ResourceItems { get; set; }
        
        public override bool Execute()
        {
            // Without items the task succeeds and ResourceItems stays unset; the same holds for an
            // empty ProjectDir below.
            if (Items == null)
            {
                return true;
            }

            if (string.IsNullOrEmpty(this.ProjectDir))
            {
                return true;
            }

            var builder = new ResourceBuilder(this.Defines);
            builder.LogMessage = (string text) =>
            {
                Log.LogMessage(MessageImportance.High, text);
            };

            var resources = new List<ITaskItem>();
            
            foreach (var item in Items)
            {
                var path = item.ItemSpec;

                // Backslashes become the platform separator, so Windows-style item paths also
                // resolve on other systems.
                path = path.Replace('\\', Path.DirectorySeparatorChar);
                
                if (!Path.IsPathRooted(path))
                {
                    path = PathCombine.Combine(this.ProjectDir, path);
                }

                if (!Directory.Exists(path))
                {
                    Log.LogError("Not found resources in: " + path);
                    // Returns at once, so ResourceItems is not set even for folders already built
                    // in this run.
                    return false;
                }

                var resourceName = Path.GetFileName(path);
                
                if (resourceName.EndsWith(".qrc", StringComparison.OrdinalIgnoreCase))
                {
                    // Drops the four-character .qrc suffix, e.g. ui.qrc gives ui.
                    resourceName = resourceName[..^4];
                }
                
                // Without OutputPath the folder's parent is used, e.g. /proj/res/ui.qrc writes
                // into /proj/res.
                var outputPath = Path.GetFullPath(OutputPath ?? PathCombine.Combine(path, ".."));

                Directory.CreateDirectory(outputPath);

                var outFilePath = PathCombine.Combine(outputPath, resourceName + ".crcc");

                try
                {
                    var result = builder.MakeCRCC(path, resourceName);

                    // A null result writes no file and adds no item.
                    if (result != null)
                    {
                        File.WriteAllBytes(outFilePath, result);

                        resources.Add(new Microsoft.Build.Utilities.TaskItem(outFilePath));
                    }
                }
                catch (Exception ex)
                {
                    Log.LogErrorFromException(ex);
                }
            }

            this.ResourceItems = resources.ToArray();
            
            return true;
        }
    }
}
