// Part of the remote agent stand-in (see Program.cs): each call works on this machine, and a
// failure comes back in the reply's error field.
using System.Diagnostics;
using System.Text.Json;
using System.Threading.Channels;
using Google.Protobuf;
using Grpc.Core;
using Ralnomex.Remote;

namespace RemoteAgent;

internal class RemoteService : Remote.RemoteBase
{
    private static VoidReply Run(Action action)
    {
        try
        {
            action();
            return new VoidReply();
        }
        catch (Exception ex)
        {
            return new VoidReply { Error = ex.Message };
        }
    }

    // The numbers of Ralnomex.MachineOS: Linux, Mac, Windows.
    public override Task<GetOSReply> GetOS(VoidRequest request, ServerCallContext context)
        => Task.FromResult(new GetOSReply { Result = OperatingSystem.IsWindows() ? 2 : OperatingSystem.IsMacOS() ? 1 : 0 });

    public override Task<GetHomePathReply> GetHomePath(VoidRequest request, ServerCallContext context)
        => Task.FromResult(new GetHomePathReply { Result = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) });

    public override Task<VoidReply> CreateDirectory(CreateDirectoryRequest request, ServerCallContext context)
        => Task.FromResult(Run(() => Directory.CreateDirectory(request.Path)));

    // A FileSyncInfo of the folder with its Childs, as JSON.
    public override Task<GetRemoteInfoReply> GetRemoteInfo(GetRemoteInfoRequest request, ServerCallContext context)
    {
        try
        {
            var dir = new DirectoryInfo(request.Path);
            var info = new Dictionary<string, object>(Describe(dir))
            {
                ["Childs"] = dir.GetFileSystemInfos().Select(Describe).ToList()
            };
            return Task.FromResult(new GetRemoteInfoReply { Data = ByteString.CopyFromUtf8(JsonSerializer.Serialize(info)) });
        }
        catch (Exception ex)
        {
            return Task.FromResult(new GetRemoteInfoReply { Error = ex.Message });
        }
    }

    private static Dictionary<string, object> Describe(FileSystemInfo info) => new()
    {
        ["Name"] = info.Name,
        ["FullName"] = info.FullName,
        ["LastWriteTime"] = info.LastWriteTime,
        ["IsDirectory"] = info is DirectoryInfo,
        ["IsSymbolicLink"] = info.LinkTarget != null,
        ["IsRegularFile"] = info is FileInfo && info.LinkTarget == null,
        ["Length"] = info is FileInfo file && info.LinkTarget == null ? file.Length : 0
    };

    // The file's name comes first, then its content in parts.
    public override async Task<VoidReply> UploadFile(IAsyncStreamReader<UploadFileRequest> requestStream, ServerCallContext context)
    {
        FileStream? file = null;
        try
        {
            await foreach (var request in requestStream.ReadAllAsync())
            {
                if (request.Metadata != null)
                    file = File.Create(request.Metadata.FileName);
                else
                    await file!.WriteAsync(request.Data.Content.Memory);
            }
            return new VoidReply();
        }
        catch (Exception ex)
        {
            return new VoidReply { Error = ex.Message };
        }
        finally
        {
            file?.Dispose();
        }
    }

    public override Task<VoidReply> SetFileLastWriteTime(SetFileLastWriteTimeRequest request, ServerCallContext context)
        => Task.FromResult(Run(() => File.SetLastWriteTimeUtc(request.Path, request.LastWriteTime.ToDateTime())));

    public override Task<VoidReply> SetDirectoryLastWriteTime(SetDirectoryLastWriteTimeRequest request, ServerCallContext context)
        => Task.FromResult(Run(() => Directory.SetLastWriteTimeUtc(request.Path, request.LastWriteTime.ToDateTime())));

    // Runs the command through bash in its working path, or the script file of that name there,
    // and sends each line it prints, then its exit code.
    public override async Task Execute(IAsyncStreamReader<ExecuteRequest> requestStream, IServerStreamWriter<ExecuteReply> responseStream, ServerCallContext context)
    {
        var result = new ExecuteResult();
        try
        {
            if (!await requestStream.MoveNext() || requestStream.Current.ExecuteCommand == null)
                throw new Exception("No command");

            var command = requestStream.Current.ExecuteCommand;
            var info = new ProcessStartInfo("bash")
            {
                WorkingDirectory = command.WorkingPath,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            var script = Path.Combine(command.WorkingPath, command.Command);
            if (File.Exists(script))
            {
                info.ArgumentList.Add(script);
            }
            else
            {
                info.ArgumentList.Add("-c");
                info.ArgumentList.Add(command.Command);
            }

            var lines = Channel.CreateUnbounded<string>();
            using var process = new Process { StartInfo = info };
            process.OutputDataReceived += (_, e) => { if (e.Data != null) lines.Writer.TryWrite(e.Data); };
            process.ErrorDataReceived += (_, e) => { if (e.Data != null) lines.Writer.TryWrite(e.Data); };
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            var exited = Task.Run(() =>
            {
                process.WaitForExit();
                lines.Writer.Complete();
            });

            await foreach (var line in lines.Reader.ReadAllAsync())
                await responseStream.WriteAsync(new ExecuteReply { Output = new Output { Line = line } });
            await exited;
            result.Result = process.ExitCode;
        }
        catch (Exception ex)
        {
            result.Error = ex.Message;
        }
        await responseStream.WriteAsync(new ExecuteReply { ExecuteResult = result });
    }

    public override Task<VoidReply> RemoveDir(RemoveDirRequest request, ServerCallContext context)
        => Task.FromResult(Run(() => Directory.Delete(request.Path, true)));

    public override Task<VoidReply> RemoveFile(RemoveFileRequest request, ServerCallContext context)
        => Task.FromResult(Run(() => File.Delete(request.Path)));
}
