/*
 * MSBuild task that reads the result file written by the build task, turns each line into a
 * SyncItem, sorts them by destination path and passes them to BuildMachine.Clean. A missing Result
 * setting or missing file makes it return without touching the machine.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Build.Framework;

namespace Ralnomex.Build
{
    public class BuildMachineCleanTask : BuildMachineBaseTask
    {
        internal override async Task Execute(BuildMachine buildMachine)
        {
            if (string.IsNullOrEmpty(this.Result))
            {
                return;
            }

            string resultFilePath = PathCombine.Combine(Directory.GetCurrentDirectory(), this.Result);

            if (!File.Exists(resultFilePath))
            {
                return;
            }

            buildMachine.Init(null);

            await buildMachine.Clean(File.ReadAllLines(resultFilePath).Select(line => new SyncItem(line)).OrderBy(item => item.DestinationPath).ToArray());
        }
    }
}
