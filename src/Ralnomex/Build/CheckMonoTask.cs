using System.IO;
using Microsoft.Build.Framework;

namespace Ralnomex.Build
{
    /// <summary>
    /// Fails the build, naming the path, when the Mono library folder can be neither found nor
    /// unpacked.
    /// </summary>
    public class CheckMonoTask : Microsoft.Build.Utilities.Task
    {
        public override bool Execute()
        {
            var monolibraryPath = DependenceResolver.GetMonoLibraryPath();

            if (!Directory.Exists(monolibraryPath))
            {
                Log.LogError("Mono lib not found in " + monolibraryPath);
                return false;
            }

            return true;
        }
    }
}
