/*
 * Contract for a machine that builds run on: it reports its OS and directory separator, maps local
 * paths to its own form, moves files and whole folders in both directions, and runs commands and
 * scripts with optional output capture, logging and text replacement. Connection handling and file
 * transfer are asynchronous, while path helpers and simple file operations are synchronous. The
 * interface extends IDisposable, so callers end its use with Dispose as well as Disconnect.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace Ralnomex
{
    public interface IMachine : IDisposable
    {
        MachineOS OS { get; }
        string GetScriptFileName(string name);
        string PathToMachinePath(string path);
        string Combine(string pathBase, params string[] paths);
        string GetHomePath();
        string GetRemotePath(string projectsPath, string projectsName);
        char DirectorySeparatorChar { get; }
        string Host { get; }
        Task Connect();
        Task Disconnect();
        Task UploadFile(string localPath, string remotePath);
        Task DownloadFile(string localPath, string remotePath);
        void WriteAllText(string remoteFilePath, string text);
        void CreateDirectory(string remotePath);
        Task RemoveFile(string remotePath, Progress progress = null);
        Task RemoveDir(string remotePath, Progress progress = null);
        void MakeExecute(string remotePath);
        string FindFile(string remotePath, string mask);
        string ExecuteCommand(string command);

        /// <summary>
        /// Execute command and all outputs (standard output and error output) put to output list
        /// </summary>
        /// <param name="command">Input command to write in console</param>
        /// <param name="output">List of string, which is filled from command results - contains standard output and error output</param>
        Task<int> Execute(string command, string workingPath, List<string> output = null, LogAction log = null, Dictionary<string, string> answers = null, Dictionary<string, string> replaces = null, Func<string, string, string> getExecuteCommandFunc = null);
        /// <summary>
        /// Takes the same optional output, log, replaces and command-builder parameters as Execute,
        /// adds a password and has no answers dictionary.
        /// </summary>
        Task<int> ExecuteScript(string scriptName, string remotePath, string password, List<string> output = null, LogAction log = null, Dictionary<string, string> replaces = null, Func<string, string, string> getExecuteCommandFunc = null);
        Task<bool> UploadPath(string localPath, string remotePath, Ignore ignore, string[] notClear = null, Func<string, string, Task<bool>> uploadFileCallback = null, Progress progress = null, CancellationToken? token = null);
        /// <summary>
        /// Works like UploadPath but takes a prepared FileSyncInfo instead of a local path and
        /// Ignore rules.
        /// </summary>
        Task<bool> Sync(FileSyncInfo fileSyncInfo, string remotePath, string[] notClear = null, Func<string, string, Task<bool>> uploadFileCallback = null, Progress progress = null, CancellationToken? token = null);
        /// <summary>
        /// Synchronous; it builds the FileSyncInfo that Download then takes together with a local
        /// path.
        /// </summary>
        FileSyncInfo DownloadInfo(string localPath, string remotePath, Ignore ignore, Progress progress = null, CancellationToken? token = null);
        Task<bool> Download(string localPath, FileSyncInfo fileSyncInfo, Ignore ignore, string[] notClear = null, Progress progress = null, CancellationToken? token = null);
    }
}
