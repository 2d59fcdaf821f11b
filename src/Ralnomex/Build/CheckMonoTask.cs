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
            var monoLibraryPath = DependenceResolver.GetMonoLibraryPath();

            if (!Directory.Exists(monoLibraryPath))
            {
                Log.LogError("Mono lib not found in " + monoLibraryPath);
                return false;
            }

            return true;
        }
    }
}
