/*
 * Carries out every remote operation BaseMachine leaves abstract over one SSH connection: an
 * SftpClient does file transfers, listings, deletes and timestamp or permission changes, while an
 * SshClient runs commands, recursive directory removal and interactive scripts. Connect must run
 * before any other member, because it is the only place both clients are created. Paths are
 * handled in Unix form with '/' separators even for Windows hosts, and PathToMachinePath converts
 * them only for rmdir and progress text. Execute drives a shell stream, answers prompts from the
 * answers dictionary and reads the exit code from a marker line the shell prints as it exits.
 */
using Renci.SshNet;
using Renci.SshNet.Sftp;

namespace Ralnomex;

internal class RemoteSSHMachine : BaseMachine
{
    /// <summary>
    /// Shared by both clients; its Encoding also decodes raw shell data in Execute.
    /// </summary>
    private readonly ConnectionInfo _connectionInfo;
    private SshClient _sshClient;
    private SftpClient _sftpClient;

    internal RemoteSSHMachine(MachineOS os, ConnectionInfo connection)
    {
        OS = os;
        _connectionInfo = connection;
    }

    public override void Dispose()
    {
        _sftpClient?.Dispose();
        _sshClient?.Dispose();
        base.Dispose();
    }

    public override async Task Connect()
    {
        await base.Connect();
        // Each client opens its own connection from the same info; if the SSH connect throws, the
        // SFTP client is never created.
        _sshClient = new SshClient(_connectionInfo);
        _sshClient.Connect();

        _sftpClient = new SftpClient(_connectionInfo);
        _sftpClient.Connect();
    }

    public override async Task Disconnect()
    {
        // Null-conditional calls let Disconnect run even when Connect never ran or failed partway.
        _sftpClient?.Disconnect();
        _sshClient?.Disconnect();
        await base.Disconnect();
    }

    public override string Combine(string pathBase, params string[] paths)
    {
        return PathCombine.UnixCombine(pathBase, paths);
    }

    protected override char GetDirectorySeparatorChar()
    {
        return '/';
    }

    protected override string GetHost()
    {
        return _connectionInfo.Host;
    }

    public override string GetHomePath()
    {
        if (OS == MachineOS.Windows)
        {
            string expand = ExecuteCommand("echo %userprofile%");
            expand = expand.Replace("\r", "");
            expand = expand.Replace("\n", "");
            expand = expand.Replace("\\", "/");
            return "/" + expand;
        }

        // Every newline is removed, not only the trailing one.
        return ExecuteCommand("echo $HOME").Replace("\n", "");
    }

    public override async Task UploadFile(string localPath, string remotePath)
    {
        // The body has no await, so the upload finishes before the returned task is handed back.
        using (var stream = new FileStream(localPath, FileMode.Open, FileAccess.Read))
        {
            _sftpClient.UploadFile(stream, remotePath);
        }
    }

    public override async Task DownloadFile(string localPath, string remotePath)
    {
        // FileMode.Create truncates an existing local file before the remote content is written.
        using (var stream = new FileStream(localPath, FileMode.Create))
        {
            _sftpClient.DownloadFile(remotePath, stream);
        }
    }

    public override void WriteAllText(string remoteFilePath, string text)
    {
        // Deleting first means the remote file ends up holding only the new text.
        if (_sftpClient.Exists(remoteFilePath))
            _sftpClient.DeleteFile(remoteFilePath);

        _sftpClient.WriteAllText(remoteFilePath, text);
    }

    public override void CreateDirectory(string remotePath)
    {
        // The existence check lets CheckDirectory call this for every ancestor folder without
        // failing on ones already there.
        if (!_sftpClient.Exists(remotePath))
            _sftpClient.CreateDirectory(remotePath);
    }

    public override Task RemoveFile(string remotePath, Progress progress = null)
    {
        _sftpClient?.DeleteFile(remotePath);
        progress?.Report("Remove: " + PathToMachinePath(remotePath));
        return Task.CompletedTask;
    }

    public override Task RemoveDir(string remotePath, Progress progress = null)
    {
        // Windows strips double quotes from the path and wraps it in quotes, with /s /q removing
        // the tree without a prompt; other systems pass the path through QuoteUnix to rm -fR.
        string command = OS == MachineOS.Windows ? "rmdir \"" + PathToMachinePath(remotePath).Replace("\"", "") + "\" /s /q": "rm -fR " + QuoteUnix(remotePath);
        _sshClient.RunCommand(command).Execute();
        progress?.Report("Remove: " + PathToMachinePath(remotePath));
        return Task.CompletedTask;
    }

    // Quotes a value for a POSIX shell so it is passed as a single literal argument
    private static string QuoteUnix(string value)
    {
        // Example: a'b becomes 'a'\''b', which closes the quote, emits an escaped quote and
        // reopens it; null becomes ''.
        return "'" + (value ?? string.Empty).Replace("'", "'\\''") + "'";
    }

    public override void MakeExecute(string remotePath)
    {
        // Returns quietly when the SFTP client was never created.
        var file = _sftpClient?.Get(remotePath);
        if (file == null)
            return;

        // Only the owner and others execute bits are set; group bits keep their value.
        file.OwnerCanExecute = true;
        file.OthersCanExecute = true;
        file.UpdateStatus();
    }

    public override string FindFile(string remotePath, string mask)
    {
        try
        {
            List<ISftpFile> list = new(_sftpClient.ListDirectory(remotePath));
            // The mask is escaped, then the escaped * and ? become .* and ., so "*.csproj" turns
            // into ^.*\.csproj$, matched case-insensitively.
            string pattern = "^" + System.Text.RegularExpressions.Regex.Escape(mask)
                .Replace("\\*", ".*")
                .Replace("\\?", ".") + "$";
            var regexMask = new System.Text.RegularExpressions.Regex(pattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // The first match in listing order wins; any error, such as a missing directory,
            // yields null.
            ISftpFile file = list.Where(f => regexMask.IsMatch(f.Name)).FirstOrDefault();
            return file?.FullName;
        }
        catch
        {
        }

        return null;
    }
    
    public override string ExecuteCommand(string command)
    {
        return _sshClient.CreateCommand(command).Execute();
    }
    
    /// <summary>
    /// Executes a console script on the remote machine, where the console is a bash type terminal
    /// </summary>
    /// <param name="command">Command to execute</param>
    /// <param name="workingPath">Working path where the command should be executed</param>
    /// <param name="output">Commands result list</param>
    /// <param name="log">Log callback</param>
    /// <param name="answers">Can be entered if the command waits for a response</param>
    public override async Task<int> Execute(string command, string workingPath, List<string> output = null, LogAction log = null, Dictionary<string, string> answers = null, Dictionary<string, string> replaces = null, Func<string, string, string> getExecuteCommandFunc = null)
    {
        // Stays 0 when no exit marker line is read.
        var exitStatus = 0;
        // ECHO off keeps the sent command line from coming back as output.
        var terminalModes = new Dictionary<Renci.SshNet.Common.TerminalModes, uint>()
        {
            { Renci.SshNet.Common.TerminalModes.ECHO, 0 },
            { Renci.SshNet.Common.TerminalModes.IUTF8, 1 }
        };
        using (var shellStream = _sshClient.CreateShellStream("xterm", 256, 128, 1024, 512, 10240, terminalModes))
        {
            string response = null;
            // Works on raw data chunks, so a prompt is answered as soon as its text arrives; every
            // key found in a chunk sends its value.
            void OnShellStreamOnDataReceived(object sender, Renci.SshNet.Common.ShellDataEventArgs eventArgs)
            {
                var text = _connectionInfo.Encoding.GetString(eventArgs.Data).Trim();
                foreach (var answer in answers)
                {
                    if (text.Contains(answer.Key))
                        shellStream.WriteLine(answer.Value);
                }
            }

            void OnShellStreamOnErrorOccurred(object? sender, Renci.SshNet.Common.ExceptionEventArgs eventArgs)
            {
                log?.Invoke($"Error: {eventArgs.Exception.Message}");
            }

            shellStream.ErrorOccurred += OnShellStreamOnErrorOccurred;
                // The handler loops over answers without a null check, so it is attached only when
                // answers exist.
                if (answers != null)
                    shellStream.DataReceived += OnShellStreamOnDataReceived;

                // A non-empty result from the callback is sent as is; otherwise Linux and Mac get
                // a cd into the quoted working path and a trailing exit, and Windows gets the bare
                // command.
                string exec = getExecuteCommandFunc?.Invoke(command, workingPath);
                if (string.IsNullOrEmpty(exec))
                {
                    if (OS == MachineOS.Linux || OS == MachineOS.Mac)
                    {
                        exec = command;
                        if (!string.IsNullOrEmpty(workingPath))
                            exec = $"cd {QuoteUnix(workingPath)}; {exec}";
                        exec += "; exit";
                    }
                }

                if (string.IsNullOrEmpty(exec))
                    exec = command;

                // The shell prints the exit status as it exits; the marker is split in the
                // command, so only the printed line carries it whole.
                if (OS != MachineOS.Windows)
                    exec = "trap 'echo RalnomexExit\"\"Status=$?' EXIT; " + exec;

                // Example on Linux: trap 'echo RalnomexExit""Status=$?' EXIT; cd '/home/u/app';
                // ./.build.sh; exit.
                shellStream.WriteLine(exec);
                bool isEmpty = false;
                // ReadLine waits for the next line and gives null once the shell closes.
                while ((response = shellStream.ReadLine()) != null)
                {
                    // A script ending with status 2 makes the shell print RalnomexExitStatus=2;
                    // that line sets the result and is kept out of log and output.
                    var exitMatch = System.Text.RegularExpressions.Regex.Match(response, "RalnomexExitStatus=(\\d+)");
                    if (exitMatch.Success)
                    {
                        exitStatus = int.Parse(exitMatch.Groups[1].Value);
                        continue;
                    }

                    // Lines containing a prompt key are dropped so prompts and echoed answers do
                    // not reach the log.
                    if (answers != null)
                    {
                        bool isFound = false;
                        foreach (var answer in answers)
                        {
                            if (response.Contains(answer.Key))
                            {
                                isFound = true;
                                break;
                            }
                        }

                        if (isFound)
                            continue;
                    }

                    // Replacements run in dictionary order, so a later pair sees the text changed
                    // by earlier ones.
                    if (replaces != null)
                    {
                        foreach (var pair in replaces)
                        {
                            response = response.Replace(pair.Key, pair.Value);
                        }
                    }

                    // Runs of blank lines collapse to one: the first is logged and the following
                    // ones are skipped.
                    if (string.IsNullOrEmpty(response))
                    {
                        if(isEmpty)
                            continue;
                        isEmpty = true;
                    }
                    else
                        isEmpty = false;

                    log?.Invoke(response);
                    output?.Add(response);
                }

                shellStream.DataReceived -= OnShellStreamOnDataReceived;
        }
        
        return exitStatus;
    }

    public override void SetFileLastWriteTime(string remotePath, DateTime lastWriteTime)
    {
        // Files and directories are updated the same way, through an SFTP attribute write.
        ISftpFile file = _sftpClient.Get(remotePath);
        file.LastWriteTime = lastWriteTime;
        file.UpdateStatus();
    }

    public override void SetDirectoryLastWriteTime(string remotePath, DateTime lastWriteTime)
    {
        ISftpFile file = _sftpClient.Get(remotePath);
        file.LastWriteTime = lastWriteTime;
        file.UpdateStatus();
    }

    /// <summary>
    /// Returns information about the remote path together with its direct children
    /// </summary>
    /// <param name="remotePath">Path to get information about</param>
    public override FileSyncInfo GetRemoteInfo(string remotePath)
    {
        // Childs are the raw directory listing, which can include "." and ".."; ClearRemote and
        // DownloadInfo skip those names.
        return new FileSyncInfo(_sftpClient.Get(remotePath), false) { Childs = _sftpClient.ListDirectory(remotePath).Select(f => new FileSyncInfo(f, false)).ToList() };
    }

    public override bool Exists(string remotePath)
    {
        return _sftpClient.Exists(remotePath);
    }

    public override string GetSymbolicLink(string remotePath)
    {
        // readlink -f resolves the whole link chain to an absolute path; Download then makes it
        // relative to the link's parent folder.
        return ExecuteCommand("readlink -f " + QuoteUnix(remotePath)).TrimEnd('\n');
    }
}
