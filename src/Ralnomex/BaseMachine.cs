using System.IO.Compression;

namespace Ralnomex;

internal abstract class BaseMachine : IMachine
{
    /// <summary>
    /// Information about the operating system on the remote machine, Windows, Linux or Mac OS
    /// </summary>
    public MachineOS OS { get; protected set; }

    public virtual string Combine(string pathBase, params string[] paths)
    {
        return PathCombine.Combine(pathBase, paths);
    }

    public char DirectorySeparatorChar => GetDirectorySeparatorChar();

    public string Host => GetHost();

    protected virtual char GetDirectorySeparatorChar()
    {
        return Path.DirectorySeparatorChar;
    }

    protected virtual string GetHost()
    {
        return "127.0.0.1";
    }

    /// <summary>
    /// The name of the script file on the remote machine and locally by operating system name
    /// </summary>
    /// <param name="name">File name without extension</param>
    public string GetScriptFileName(string name)
    {
        // Prefixes a dot so the script is a hidden file on Unix; the extension follows OS, e.g.
        // "build" becomes ".build.bat" on Windows and ".build.sh" elsewhere.
        return "." + name + (OS == MachineOS.Windows ? ".bat": ".sh");
    }

    /// <summary>
    /// Converts the path to the OS path
    /// </summary>
    /// <param name="path">Path in Unix format</param>
    public string PathToMachinePath(string path)
    {
        if (OS != MachineOS.Windows)
            return path;

        return PathCombine.ToWindowsPath(path);
    }

    /// <summary>
    /// Returns the path on the remote machine depending on where the project will be uploaded
    /// </summary>
    /// <param name="projectsPath">Path where projects will be uploaded</param>
    /// <param name="projectsName">Project name</param>
    public string GetRemotePath(string projectsPath, string projectsName)
    {
        // A null or empty projects path falls back to a ".ralnomex" folder under the home
        // directory, which is resolved through GetHomePath on every call.
        if (string.IsNullOrEmpty(projectsPath))
            projectsPath = $"%{{ServerHome}}{DirectorySeparatorChar}.ralnomex";

        // The placeholder is replaced after combining, so a caller may also pass "%{ServerHome}"
        // inside its own projectsPath.
        return Combine(projectsPath, projectsName).Replace("%{ServerHome}", GetHomePath());
    }

    public virtual void Dispose()
    {
    }

    /// <summary>
    /// Connects to the remote machine
    /// </summary>
    public virtual async Task Connect()
    {
    }

    /// <summary>
    /// Disconnects from the remote machine
    /// </summary>
    public virtual async Task Disconnect()
    {
    }

    /// <summary>
    /// Creates a directory on a remote machine, i.e. without using sftp
    /// </summary>
    /// <param name="path">Path to be created follow Unix path convention</param>
    protected void CheckDirectory(string path)
    {
        // Empty entries are dropped, so a leading or doubled separator does not produce an empty
        // segment to create.
        var parts = path.Split(new[] { DirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);
        // Building starts from the root separator, so every directory from the top down is created
        // in order, each parent before its child.
        string pathItem = new (DirectorySeparatorChar, 1);
        foreach (var part in parts)
        {
            // A segment holding a colon is a drive letter such as "C:" and is skipped, since it
            // cannot be created as a directory.
            if(part.Contains(":"))
                continue;

            pathItem = Combine(pathItem, part);
            CreateDirectory(pathItem);
        }
    }

    public async Task<int> ExecuteScript(string scriptName, string remotePath, string password, List<string>? output = null, LogAction? log = null, Dictionary<string, string>? replaces = null, Func<string, string, string> getExecuteCommandFunc = null)
    {
        // Each key is matched as a substring of the shell output and answered with its value;
        // "Continue?" is always answered with "y".
        Dictionary<string, string> answers = new () { { "Continue?", "y" } };
        if (!string.IsNullOrEmpty(password))
        {
            // Both prompt forms get the password; without a password no password prompt is
            // answered and the script may wait on it.
            answers.Add("Password:", password);
            answers.Add("password for", password);
        }

        return await Execute(scriptName, remotePath, output, log, answers, replaces, getExecuteCommandFunc);
    }

    /// <summary>
    /// Checks if a folder should be uploaded to the remote machine
    /// </summary>
    /// <param name="ignore">List of files to ignore</param>
    /// <param name="localPath">Path to the folder to check</param>
    protected bool IsUploadPath(Ignore ignore, string localPath)
    {
        // Returns true only when the folder holds at least one non-ignored file, directly or in
        // any subfolder; empty or fully ignored trees are not uploaded.
        DirectoryInfo localDir = new DirectoryInfo(localPath);
        if (!localDir.Exists)
            return false;

        // A folder with a .csproj file at its top level is never uploaded through this path,
        // whatever it contains.
        if (IsDotNetPath(localPath))
            return false;

        foreach (var localFileInfo in localDir.GetFileSystemInfos())
        {
            if (ignore.IsIgnored(localFileInfo.Name))
                continue;
            if (localFileInfo is FileInfo)
                return true;
            if (localFileInfo is DirectoryInfo && IsUploadPath(ignore, localFileInfo.FullName))
                return true;
        }

        return false;
    }

    // Asp.NET, check if the path contains a .csproj file
    private bool IsDotNetPath(string localPath)
    {
        if (Directory.GetFiles(localPath, "*.csproj").Length > 0)
            return true;

        return false;
    }

    /// <summary>
    /// Synchronize the remote path directory with the provided fileSyncInfo directory
    /// </summary>
    /// <param name="fileSyncInfo">FileSyncInfo file or directory that should be synchronized with remotePath</param>
    /// <param name="remotePath">Destination to synchronize fileSyncInfo with</param>
    /// <param name="notClear">Do not remove these files or folders from the remote directory</param>
    /// <param name="uploadFileCallback">Callback called when a file is uploaded, if true the file upload is considered complete</param>
    /// <param name="progress">Used for reporting progress on synchronization</param>
    /// <param name="token">Cancellation token</param>
    public async Task<bool> Sync(FileSyncInfo fileSyncInfo, string remotePath, string[] notClear = null, Func<string, string, Task<bool>> uploadFileCallback = null, Progress progress = null, CancellationToken? token = null)
    {
        // Mirrors a prebuilt FileSyncInfo tree onto remotePath: uploads changed files, recurses
        // into folders and then removes remote entries with no local match.
        progress?.Report(PathToMachinePath(remotePath));

        List<FileSyncInfo> remoteInfos = null;
        // A failed listing is treated like a missing folder: remoteInfos stays null, the directory
        // is created and nothing is cleared.
        try
        {
            remoteInfos = GetRemoteInfo(remotePath)?.Childs;
        }
        catch
        {
        }

        if (remoteInfos == null)
            CheckDirectory(remotePath);

        foreach (var info in fileSyncInfo.Childs)
        {
            if (token?.IsCancellationRequested == true)
                return false;

            FileSyncInfo remoteInfo = null;
            if (remoteInfos != null)
            {
                // Each matched remote entry is removed from the list, so after the loop the list
                // holds only leftovers for ClearRemote.
                remoteInfo = remoteInfos.Find(i => i.Name == info.Name);
                if (remoteInfo != null)
                    remoteInfos.Remove(remoteInfo);
            }

            if (info.IsRegularFile)
            {
                var remoteFileName = Combine(remotePath, info.Name);
                // Files count as equal by size and write time to the whole second, because remote
                // timestamps may not keep milliseconds.
                if (remoteInfo != null && remoteInfo.FileLength == info.Length
                                 && remoteInfo.LastWriteTime.ZeroMilliseconds() == info.LastWriteTime.ZeroMilliseconds())
                {
                    // The callback still runs for unchanged files so it sees every file, but its
                    // result is ignored here.
                    uploadFileCallback?.Invoke(info.FullName, remoteFileName);
                    continue;
                }

                // A callback returning true means it already placed the file, so the normal upload
                // is skipped.
                if (!(uploadFileCallback != null && await uploadFileCallback(info.FullName, remoteFileName)))
                {
                    progress?.Report("Upload: " + PathToMachinePath(remoteFileName));
                    await UploadFile(info.FullName, remoteFileName);
                }

                // The remote write time is set to the local one after every upload, otherwise the
                // next sync would see a changed time and upload again.
                SetFileLastWriteTime(remoteFileName, info.LastWriteTime);
            }
            else if (info.IsDirectory)
            {
                // A false result from a subfolder means cancellation and stops the whole sync
                // without clearing anything.
                if (!await Sync(info, Combine(remotePath, info.Name), notClear, uploadFileCallback, progress, token))
                    return false;
            }
        }

        return await ClearRemote(remoteInfos, notClear, progress, token);
    }

    /// <summary>
    /// Uploads the files or folders to the remote machine
    /// </summary>
    /// <param name="localPath">Source to upload contents from</param>
    /// <param name="remotePath">Remote path to upload file to</param>
    /// <param name="ignore">List of files to ignore</param>
    /// <param name="notClear">Do not remove these files or folders from the remote directory</param>
    /// <param name="uploadFileCallback">Callback called when a file is uploaded, if true the file upload is considered complete</param>
    /// <param name="progress">Used for reporting progress on synchronization</param>
    /// <param name="token">Cancellation token</param>
    public async Task<bool> UploadPath(string localPath, string remotePath, Ignore ignore, string[] notClear = null, Func<string, string, Task<bool>> uploadFileCallback = null, Progress progress = null, CancellationToken? token = null)
    {
        // Walks the local folder itself instead of a prebuilt tree, applying the ignore list and
        // the rules of IsUploadPath at every level.
        bool isUpload = IsUploadPath(ignore, localPath);
        if (isUpload)
            progress?.Report(PathToMachinePath(remotePath));

        List<FileSyncInfo> remoteInfos = null;
        try
        {
            remoteInfos = GetRemoteInfo(remotePath)?.Childs;
        }
        catch
        {
        }

        // The Folder with the project is missing locally, delete it at the destination if it was there before
        if (remoteInfos != null && !isUpload)
            await RemoveDir(remotePath);

        // Nothing to upload means the remote copy was either removed above or never existed.
        if (!isUpload)
            return true;

        DirectoryInfo localDir = new DirectoryInfo(localPath);
        if (remoteInfos == null)
        {
            CheckDirectory(remotePath);
            // The write time is set only on a newly created folder; existing remote folders keep
            // theirs.
            SetDirectoryLastWriteTime(remotePath, localDir.LastWriteTime);
        }

        FileSystemInfo[] localFiles = localDir.GetFileSystemInfos();
        foreach (var info in localFiles)
        {
            if (token?.IsCancellationRequested == true)
                return false;

            if (ignore.IsIgnored(info.Name))
                continue;

            // Files or folders that exist on both sides are taken off the list of remote leftovers
            FileSyncInfo remoteInfo = null;
            if (remoteInfos != null)
            {
                remoteInfo = remoteInfos.Find(i => i.Name == info.Name);
                if (remoteInfo != null)
                    remoteInfos.Remove(remoteInfo);
            }

            if (info is FileInfo fileInfo)
            {
                var remoteFileName = Combine(remotePath, info.Name);
                if (remoteInfo != null && remoteInfo.FileLength == fileInfo.Length
                                       && remoteInfo.LastWriteTime.ZeroMilliseconds() ==
                                       fileInfo.LastWriteTime.ZeroMilliseconds())
                {
                    uploadFileCallback?.Invoke(info.FullName, remoteFileName);
                    continue;
                }

                if (!(uploadFileCallback != null && await uploadFileCallback(info.FullName, remoteFileName)))
                {
                    progress?.Report("Upload: " + PathToMachinePath(remoteFileName));
                    await UploadFile(info.FullName, remoteFileName);
                }

                SetFileLastWriteTime(remoteFileName, fileInfo.LastWriteTime);
            }
            else if (info is DirectoryInfo)
            {
                // Local paths use PathCombine.Combine while remote paths use this machine's
                // Combine, since the two sides may use different separators.
                if (!await UploadPath(PathCombine.Combine(localPath, info.Name),
                        Combine(remotePath, info.Name), ignore, notClear, uploadFileCallback, progress, token))
                    return false;
            }
        }

        return await ClearRemote(remoteInfos, notClear, progress, token);
    }

    // Remove any files and folders remaining on the remote machine
    private async Task<bool> ClearRemote(List<FileSyncInfo> remoteInfos, string[] notClear, Progress progress = null, CancellationToken? token = null)
    {
        // A null list means the remote folder was just created or could not be listed, so nothing
        // is removed.
        if (remoteInfos != null)
        {
            var clearExclude = notClear == null ? null : new List<string>(notClear);
            foreach (var remoteInfo in remoteInfos)
            {
                if (token?.IsCancellationRequested == true)
                    return false;
                // Some listings include the "." and ".." entries; removing them would delete the
                // folder itself or its parent.
                if (remoteInfo.Name == "." || remoteInfo.Name == "..")
                    continue;
                // notClear matches bare names at any depth, not full paths.
                if (clearExclude?.Contains(remoteInfo.Name) == true)
                    continue;
                if (remoteInfo.IsDirectory)
                    await RemoveDir(remoteInfo.FullName, progress);
                else
                    await RemoveFile(remoteInfo.FullName, progress);
            }
        }

        return true;
    }

    /// <summary>
    /// Returns information about files that need to be downloaded from a remote machine
    /// </summary>
    /// <param name="localPath">Destination to download contents to</param>
    /// <param name="remotePath">Source to download the files from</param>
    /// <param name="ignore">List of files to ignore</param>
    /// <param name="progress">Used for reporting progress on synchronization</param>
    /// <param name="token">Cancellation token</param>
    public FileSyncInfo DownloadInfo(string localPath, string remotePath, Ignore ignore, Progress progress = null, CancellationToken? token = null)
    {
        // Returns null if the remote path is missing, has no listing or the token is cancelled; a
        // null from any subfolder makes the whole result null.
        if (!Exists(remotePath))
            return null;

        progress?.Report(PathToMachinePath(remotePath));

        var remoteInfo = GetRemoteInfo(remotePath);
        // The result copies the remote entry but starts with an empty child list, so only
        // non-ignored entries are kept.
        var localInfo = new FileSyncInfo(remoteInfo, false) { Childs = new () };

        if (remoteInfo.Childs == null)
            return null;

        List<FileSystemInfo> localFiles = null;
        if (Directory.Exists(localPath))
        {
            DirectoryInfo d = new DirectoryInfo(localPath);
            localFiles = new List<FileSystemInfo>(d.GetFileSystemInfos());
        }

        foreach (var childRemoteInfo in remoteInfo.Childs)
        {
            if (childRemoteInfo.Name == "." || childRemoteInfo.Name == "..")
                continue;
            if (token?.IsCancellationRequested == true)
                return null;
            if (ignore.IsIgnored(childRemoteInfo.Name))
                continue;

            var localChild = localFiles?.Find(i => i.Name == childRemoteInfo.Name);
            if (childRemoteInfo.IsDirectory)
            {
                var childInfo = DownloadInfo(PathCombine.Combine(localPath, childRemoteInfo.Name),
                    Combine(remotePath, childRemoteInfo.Name), ignore, progress, token);
                if (childInfo == null)
                    return null;

                localInfo.Childs.Add(childInfo);
            }
            else if (childRemoteInfo.IsSymbolicLink)
            {
                // Links are always added unprocessed; Download compares their times itself.
                localInfo.Childs.Add(new FileSyncInfo(childRemoteInfo, false));
            }
            else if (childRemoteInfo.IsRegularFile)
            {
                // A file is marked processed when a local file of the same size and write time to
                // the second already exists, so Download skips it.
                var isUploaded = localChild is FileInfo localFileInfo && childRemoteInfo.FileLength == localFileInfo.Length
                                 && childRemoteInfo.LastWriteTime.ZeroMilliseconds() ==
                                 localFileInfo.LastWriteTime.ZeroMilliseconds();
                localInfo.Childs.Add(new FileSyncInfo(childRemoteInfo, isUploaded));
            }
        }

        return localInfo;
    }

    /// <summary>
    /// Downloads files from the remote machine
    /// </summary>
    /// <param name="localPath">Destination to download contents to</param>
    /// <param name="fileSyncInfo">FileSyncInfo file or directory that should be synchronized with localPath</param>
    /// <param name="ignore">List of files to ignore</param>
    /// <param name="notClear">Do not remove these files or folders from the local directory</param>
    /// <param name="progress">Used for reporting progress on synchronization</param>
    /// <param name="token">Cancellation token</param>
    public async Task<bool> Download(string localPath, FileSyncInfo fileSyncInfo, Ignore ignore, string[] notClear = null, Progress progress = null, CancellationToken? token = null)
    {
        // Make sure the local directory exists and grab its contents
        if (!Directory.Exists(localPath))
            Directory.CreateDirectory(localPath);
        // Every entry present locally starts in localFiles; whatever is not matched below counts
        // as stale and may be deleted at the end.
        var localDirInfo = new DirectoryInfo(localPath);
        var localFiles = new List<FileSystemInfo>(localDirInfo.GetFileSystemInfos());

        // Download all files that are on the server, whatever stays in the local list is removed afterwards
        foreach (var child in fileSyncInfo.Childs)
        {
            if (token?.IsCancellationRequested == true)
                return false;

            // The element is still on the server, keep it locally
            var localData = localFiles.Find(i => i.Name == child.Name);
            if (localData != null)
                localFiles.Remove(localData);

            if (child.IsProcessed)
            {
                // For a processed "x.pack" the unpacked "x" beside it is kept too, otherwise it
                // would be deleted as stale.
                if (child.IsRegularFile && child.Name.ToLower().EndsWith(".pack"))
                {
                    // Keep the unpacked content of the *.pack file
                    var sourceName = Path.GetFileNameWithoutExtension(child.Name);
                    localData = localFiles.Find(i => i.Name == sourceName);
                    if (localData != null)
                        localFiles.Remove(localData);
                }

                continue;
            }

            // The remote element is a folder; we will do the same with its content
            if (child.IsDirectory)
            {
                if (!await Download(PathCombine.Combine(localPath, child.Name), child, ignore, notClear, progress,
                        token))
                    return false;
                continue;
            }

            if (child.IsSymbolicLink)
            {
                progress?.Report("Link: " + PathToMachinePath(child.FullName));
                var localFileName = PathCombine.Combine(localPath, child.Name);
                if (localData == null)
                {
                    // On Windows a link may exist locally as "name.lnk", so that name is also
                    // taken as the match.
                    localData = localFiles.Find(i => i.Name == child.Name + ".lnk");
                    if (localData != null)
                        localFiles.Remove(localData);
                }

                if (localData != null)
                {
                    localFileName = PathCombine.Combine(localPath, localData.Name);
                    // An existing link with the same write time to the second is left as it is.
                    if (child.LastWriteTime.ZeroMilliseconds() == localData.LastWriteTime.ZeroMilliseconds())
                        continue;

                    File.Delete(localFileName);
                }


                var remoteLink = GetSymbolicLink(child.FullName);
                // The target is made relative to the remote parent folder, so the local link
                // points inside the downloaded tree instead of at a remote absolute path.
                var relativePath = Path.GetRelativePath(fileSyncInfo.FullName, remoteLink);
                try
                {
                    // The remote path uses '/', which is turned into '\' for Windows link targets.
                    if (OperatingSystem.IsWindows())
                        relativePath = relativePath.Replace('/', '\\');
                    File.CreateSymbolicLink(localFileName, relativePath);
                    File.SetCreationTime(localFileName, child.LastWriteTime);
                    File.SetLastWriteTime(localFileName, child.LastWriteTime);
                }
                catch (Exception ex)
                {
                    // A failed link creation is only written to the console and does not stop the
                    // download.
                    Console.WriteLine("Error: " + ex.Message);
                }

                progress?.Report("");
            }
            else if (child.IsRegularFile)
            {
                progress?.Report("Download: " + PathToMachinePath(child.FullName));
                // The remote element is a file; just download it and update it in the local directory
                var localFileName = PathCombine.Combine(localPath, child.Name);
                // the child stored the actual last modified time
                await DownloadFile(localFileName, child.FullName);

                // Local times are set to the remote write time so DownloadInfo treats the file as
                // current next time.
                File.SetCreationTime(localFileName, child.LastWriteTime);
                File.SetLastWriteTime(localFileName, child.LastWriteTime);
                if (child.Name.ToLower().EndsWith(".pack"))
                {
                    // Keep the unpacked content of the *.pack file
                    var sourceName = Path.GetFileNameWithoutExtension(child.Name);
                    localData = localFiles.Find(i => i.Name == sourceName);
                    if (localData != null)
                        localFiles.Remove(localData);

                    progress?.Report("Unpack: " + PathToMachinePath(child.FullName));
                    // Unpacking happens after the times are set, so they describe the .pack file
                    // itself.
                    Pack.Unpack(localFileName);
                }

                // Marking the child as processed lets a repeated Download over the same tree skip
                // it.
                child.IsProcessed = true;
                progress?.Report("");
            }
        }

        // The rest of the local files on the client that were not received from the server
        var clearExclude = notClear == null ? null : new List<string>(notClear);
        // An empty notClear array turns off local clearing entirely, while null clears every
        // stale, non-ignored entry.
        if (clearExclude == null || clearExclude.Count != 0)
        {
            foreach (var localFileInfo in localFiles)
            {
                if (ignore.IsIgnored(localFileInfo.Name))
                    continue;
                if (clearExclude?.Contains(localFileInfo.Name) == true)
                    continue;

                if (localFileInfo is DirectoryInfo info)
                    Directory.Delete(info.FullName, true);
                else if (localFileInfo is FileInfo fileInfo)
                    File.Delete(fileInfo.FullName);
            }
        }

        // The folder times are set last, since deleting and adding entries above would change its
        // write time.
        Directory.SetCreationTime(localPath, fileSyncInfo.LastWriteTime);
        Directory.SetLastWriteTime(localPath, fileSyncInfo.LastWriteTime);

        return true;
    }

    public abstract Task UploadFile(string localPath, string remotePath);

    public abstract Task DownloadFile(string localPath, string remotePath);

    public abstract void WriteAllText(string remoteFilePath, string text);
    
    public abstract Task RemoveFile(string remotePath, Progress progress = null);

    public abstract Task RemoveDir(string remotePath, Progress progress = null);

    public abstract void MakeExecute(string remotePath);

    public abstract string FindFile(string remotePath, string mask);

    public abstract string ExecuteCommand(string command);

    public abstract Task<int> Execute(string command, string workingPath, List<string> output = null, LogAction log = null, Dictionary<string, string> answers = null, Dictionary<string, string> replaces = null, Func<string, string, string> getExecuteCommandFunc = null);

    public abstract string GetHomePath();

    public abstract void CreateDirectory(string remotePath);

    public abstract FileSyncInfo GetRemoteInfo(string remotePath);

    public abstract void SetFileLastWriteTime(string remotePath, DateTime lastWriteTime);

    public abstract void SetDirectoryLastWriteTime(string remotePath, DateTime lastWriteTime);

    public abstract bool Exists(string remotePath);

    public abstract string GetSymbolicLink(string remotePath);
}
