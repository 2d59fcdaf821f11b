/*
 * Implements the BaseMachine operations for the machine the program runs on, so "remote" paths are
 * plain local paths and each upload, download or delete is a direct File or Directory call.
 * Commands run through cmd.exe /c on Windows or bash -c elsewhere. Both output streams are read
 * line by line, filtered and rewritten before they reach the log and the output list. The running
 * shell is kept in _process so StopExecute, called from another thread, can kill it. Execute and
 * StopExecute each take that field with Interlocked.Exchange, and whichever gets it first decides
 * whether Execute reports the real exit code or -100.
 */
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;

namespace Ralnomex
{
	internal class LocalMachine : BaseMachine
	{
		private Process? _process = null;

		internal LocalMachine()
		{
			// OS is picked once, at construction: Windows, then macOS, and any other platform
			// counts as Linux.
			OS = System.OperatingSystem.IsWindows() ? MachineOS.Windows : System.OperatingSystem.IsMacOS() ? MachineOS.Mac : MachineOS.Linux;
		}

		public override String GetHomePath()
		{
			return Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
		}

		public override async Task UploadFile(String localPath, String remotePath)
		{
			// Both paths are local here, and the copy overwrites an existing target; with no await
			// inside, the returned task is already complete when the method returns.
			File.Copy(localPath, remotePath, true);
		}

		/// <summary>
		/// Like UploadFile this copy overwrites an existing local file.
		/// </summary>
		public override async Task DownloadFile(String localPath, String remotePath)
		{
			File.Copy(remotePath, localPath, true);
		}

		public override void WriteAllText(String remoteFilePath, String text)
		{
			File.WriteAllText(remoteFilePath, text);
		}

		public override void CreateDirectory(String remotePath)
		{
			// if dir not exists
			if (!Directory.Exists(remotePath))
			{
				Directory.CreateDirectory(remotePath);
			}
		}

		public override async Task RemoveFile(String remotePath, Progress? progress = null)
		{
			File.Delete(remotePath);
			// The report is sent only after the delete succeeds; a failing Delete throws before
			// it.
			progress?.Report("Remove: " + PathToMachinePath(remotePath));

		}

		public override async Task RemoveDir(String remotePath, Progress? progress = null)
		{
			// The delete is recursive, so the directory goes with all its contents.
			Directory.Delete(remotePath, true);
			progress?.Report("Remove: " + PathToMachinePath(remotePath));
		}

		public override void MakeExecute(String remotePath)
		{
			if (!OperatingSystem.IsWindows())
			{
				var mode = File.GetUnixFileMode(remotePath);
				// Execute bits for the owner and for others are added to the existing mode; group
				// execute is not added, and on Windows nothing changes.
				mode |= UnixFileMode.OtherExecute | UnixFileMode.UserExecute;
				File.SetUnixFileMode(remotePath, mode);
			}
		}

		public override String? FindFile(String remotePath, String mask)
		{
			// Any exception, such as a missing or unreadable directory, ends in null, the same
			// result as no match.
			try
			{
				var list = new List<String>(Directory.GetFiles(remotePath));
				// The wildcard mask becomes an anchored regex: Escape turns * into \* and ? into
				// \?, which are then replaced by .* and by a single dot. For example, app*.?z
				// becomes ^app.*\..z$.
				String regexPattern = "^" + Regex.Escape(mask).Replace("\\*", ".*").Replace("\\?", ".") + "$";
				Regex regexMask = new Regex(regexPattern, RegexOptions.IgnoreCase);

				// Matching ignores case and looks only at the file name. Only the first match in
				// GetFiles order is returned, and subdirectories are not searched.
				return list.Where(f => regexMask.IsMatch(Path.GetFileName(f))).FirstOrDefault();
			}
			catch
			{

			}
			return null;
		}

		public void StopExecute()
		{
			// Taking the process out of the field atomically means an Execute that finishes later
			// sees null and reports -100, and a second StopExecute call finds nothing to kill.
			Process? process = Interlocked.Exchange(ref _process, null);
			if (process != null)
			{
				if(OS == MachineOS.Windows)
				{
					// Killing cmd.exe alone would leave the command it started still running, so
					// the whole process tree is killed instead.
					KillProcessAndChildren(process.Id);
				}
				else
				{
					process.Kill();
				}
			}
		}

		public void KillProcessAndChildren(int pid)
		{
			// The WMI query lists the direct children of pid. Recursion kills each child's subtree
			// before the parent itself.
			using (var searcher = new System.Management.ManagementObjectSearcher
				("Select * From Win32_Process Where ParentProcessID=" + pid))
			{
				foreach (var mo in searcher.Get())
				{
					KillProcessAndChildren(Convert.ToInt32(mo["ProcessID"]));
				}
				// A process that has already exited makes GetProcessById or Kill throw, and that
				// exception is ignored.
				try
				{
					var proc = System.Diagnostics.Process.GetProcessById(pid);
					proc.Kill();
				}
				catch (Exception)
				{
				}
			}
		}

		public override async Task<int> Execute(String command, String workingPath, List<string>? output = null, LogAction log = null, Dictionary<string, string>? answers = null, Dictionary<string, string>? replaces = null, Func<String, String, String>? getExecuteCommandFunc = null)
		{
			// Runs on the stream reader threads, once for each line of stdout and of stderr.
			void OutputHandler(Object sender, System.Diagnostics.DataReceivedEventArgs eventArgs)
			{
				String? text = eventArgs.Data;
				if (String.IsNullOrEmpty(text))
				{
					return;
				}

				// A line that contains any key of answers is dropped entirely and never reaches
				// the log or output; the values of answers are not used here.
				if (answers != null)
				{
					bool contain = false;
					foreach (var pair in answers)
					{
						if (text.Contains(pair.Key))
						{
							contain = true;
							break;
						}
					}

					if (contain)
					{
						return;
					}
				}

				if (replaces != null)
				{
					// Replacements apply in dictionary enumeration order, each one working on the
					// result of the one before.
					foreach (var pair in replaces)
					{
						text= text.Replace(pair.Key, pair.Value);
					}
				}

				// Standard output and error arrive on two threads; the log and the list take one
				// line at a time.
				lock (sender)
				{
					log?.Invoke(text);
					output?.Add(text);
				}
			}

			// The optional callback gets the command and the working path and can wrap the
			// command; a null or empty result falls back to the raw command.
			String? executeCommand = getExecuteCommandFunc?.Invoke(command, workingPath);
			if (String.IsNullOrEmpty(executeCommand))
			{
				executeCommand = command;
			}

			// On Windows the command goes to cmd /c inside quotes. Elsewhere Arguments stays empty
			// and ArgumentList is filled below. Both streams are decoded as UTF-8.
			ProcessStartInfo info = new ProcessStartInfo
			{
				FileName = OS == Ralnomex.MachineOS.Windows ? "cmd.exe" : "bash", 
				Arguments = OS == Ralnomex.MachineOS.Windows ? ("/c \"" + executeCommand + "\"") : "",
				WorkingDirectory = workingPath,
				RedirectStandardOutput = true,
				RedirectStandardError = true,
				StandardOutputEncoding = Encoding.UTF8,
				StandardErrorEncoding = Encoding.UTF8
			};
			// bash takes the command as one argument, quotes and all.
			if (OS != Ralnomex.MachineOS.Windows)
			{
				info.ArgumentList.Add("-c");
				info.ArgumentList.Add(executeCommand);
			}
			Int32 exitCode = 0;

			using Process? proc = _process = Process.Start(info);

			// If the host process exits while the command runs, the child is killed too. The
			// handler is removed in finally so handlers do not pile up across calls.
			EventHandler processExitHandler = (sender, e) => _process?.Kill();
			AppDomain.CurrentDomain.ProcessExit += processExitHandler;

			try
			{
				proc!.OutputDataReceived += OutputHandler;
				proc.ErrorDataReceived += OutputHandler;

				// Asynchronous reading starts before WaitForExit, so a full pipe buffer cannot
				// block the child.
				proc.BeginOutputReadLine();
				proc.BeginErrorReadLine();

				// WaitForExit without a timeout also waits for the redirected streams to reach end
				// of file, so all handler calls are done once it returns.
				proc.WaitForExit();
				// StopExecute can set _process to null on another thread at any time; whichever
				// of the two clears it first decides the result.
				if (Interlocked.Exchange(ref _process, null) != null)
				{
					exitCode = proc.ExitCode;
					proc.OutputDataReceived -= OutputHandler;
					proc.ErrorDataReceived -= OutputHandler;
				}
				else
				{
					// -100 marks a run that StopExecute ended, not a real exit code.
					exitCode = -100;
				}
			}
			finally
			{
				AppDomain.CurrentDomain.ProcessExit -= processExitHandler;
			}
			return exitCode;
		}

		/// <summary>
		/// Runs the command through the same shell as Execute and returns the lines it prints.
		/// </summary>
		public override String ExecuteCommand(String command)
		{
			List<String> output = new List<String>();
			// A null working directory makes the process start in the current directory. No log,
			// answers or replaces are passed, and the async Execute is waited on synchronously.
			Execute(command, null!, output).GetAwaiter().GetResult();
			// Empty lines were already dropped by the handler, so they do not appear in the joined
			// text.
			return String.Join("\n", output);
		}

		public override void SetFileLastWriteTime(String remotePath, DateTime lastWriteTime)
		{
			File.SetLastWriteTime(remotePath, lastWriteTime);
		}

		public override void SetDirectoryLastWriteTime(String remotePath, DateTime lastWriteTime)
		{
			Directory.SetLastWriteTime(remotePath, lastWriteTime);
		}

		public override FileSyncInfo GetRemoteInfo(String remotePath)
		{
            var dirInfo = new DirectoryInfo(remotePath);
            // Only the direct entries of the directory are listed as Childs here.
            return new FileSyncInfo(dirInfo, false)
            {
                Childs = dirInfo.GetFileSystemInfos().Select(f => new FileSyncInfo(f, false)).ToList()
            };
        }

        public override Boolean Exists(String remotePath)
        {
            return Directory.Exists(remotePath) || File.Exists(remotePath);
        }

        public override String? GetSymbolicLink(String remotePath)
        {
            var fileInfo = new FileInfo(remotePath);
            // LinkTarget is null when the path is not a link.
            return fileInfo.LinkTarget;
        }
    }
}
