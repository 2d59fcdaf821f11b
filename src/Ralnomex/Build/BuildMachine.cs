/*
 * Runs a remote build of a project on a configured build machine and collects what it produces.
 * Init loads the platform description from a platforms folder beside the assembly, settles the
 * version and target, and seeds a templator with project-wide values. Build connects and syncs the
 * local items as a tree to the remote project folder, rewriting .pro, .spec and CMakeLists.txt
 * files on the way. It then assembles a shell script from platform scripts and templates, runs it,
 * and turns compiler lines in its output into MSBuild errors and warnings. Last, it signs and
 * downloads an RPM for aurora publishing, or downloads the output folder as task items. Init must
 * run before Build, Clean or any rewrite method, because they all read Platform, PlatformVersion,
 * PlatformTarget and the templator it sets.
 */
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using System.Reflection;
using System.Text.RegularExpressions;

namespace Ralnomex.Build
{
    /// <summary>
    /// Holds one build request's settings, passed to the constructor or set on the internal
    /// properties, together with the platform state that Init derives from them.
    /// </summary>
    internal class BuildMachine : BaseTask
    {
        private string BuildMachineId { get; set; }
        private string PlatformId { get; set; }
        private string Version { get; set; }
        private string Target { get; set; }
        private string Configuration { get; set; }
        private string BuildMachineConfig { get; set; } = "";
        private string ProjectName { get; set; } = "";
        private TaskLoggingHelper TaskLog { get; set; }
        private string ConfigFilePath { get; set; }

        /// <summary>
        /// Stays null until Init runs, and Template returns null while it is null. Build later adds
        /// the connection properties to it.
        /// </summary>
        private Templator _templator;
        /// <summary>
        /// Filled by GetOut through DownloadInfoToTaskItems with one item per downloaded file. It
        /// stays empty when an aurora publish downloads a signed RPM instead.
        /// </summary>
        internal List<ITaskItem> Outputs { get; } = new List<ITaskItem>();
        private Ralnomex.Platforms.Platform Platform { get; set; }
        private Ralnomex.Platforms.PlatformVersion PlatformVersion { get; set; }
        private string PlatformTarget { get; set; }
        /// <summary>
        /// Changes the action name and the choice of build script. It also enables the stub upload
        /// for projects without a root .pro or CMakeLists.txt, and on aurora it enables RPM
        /// signing.
        /// </summary>
        internal bool IsPublish { get; set; } = false;
        /// <summary>
        /// The cert and key paths may be relative and may use backslashes; AuroraSign resolves them
        /// against WorkingPath. Signing is skipped when either of them is empty.
        /// </summary>
        internal string SignCertFilePath { get; set; }
        internal string SignKeyFilePath { get; set; }
        internal string SignKeyPassphrase { get; set; }
        internal string SignValidatorProfile { get; set; }
        internal string OutputPath { get; set; }
        /// <summary>
        /// When set, it becomes the _InstallPackages template value and the platform's
        /// InstallPackages script is placed first in the build script.
        /// </summary>
        internal string InstallPackages { get; set; }
        /// <summary>
        /// A space-separated list of script names, relative to the remote project folder. When it
        /// is non-empty it replaces the Publish, QMake and CMake scripts.
        /// </summary>
        internal string BuildScripts { get; set; }

        /// <summary>
        /// Computed once, when the instance is created.
        /// </summary>
        private string PlatformsPath { get; } = GetPlatformsPath();
        /// <summary>
        /// Set by Init to the current directory. It is used to resolve relative sign paths, ignore
        /// rules and compiler diagnostics that have no matching source item.
        /// </summary>
        private string WorkingPath { get; set; }

        /// <summary>
        /// Returns the platforms folder as a sibling of the assembly's directory. An assembly at
        /// /x/tasks/a.dll gives /x/platforms.
        /// </summary>
        internal static string GetPlatformsPath()
        {
            var assembly = typeof(BuildMachine).GetTypeInfo().Assembly;
            // Going through Uri turns the assembly location into a plain local path before the
            // directory is taken.
            var uri = new Uri(assembly.Location);

            return Path.GetFullPath(PathCombine.Combine(Path.GetDirectoryName(uri.LocalPath)!, new string[] { "..", "platforms" }));
        }

        /// <summary>
        /// Only stores the values. Nothing is checked or loaded until Init runs.
        /// </summary>
        internal BuildMachine(string configFilePath, string projectName, string platformId, string version, string target, string configuration, string buildMachineId, TaskLoggingHelper taskLog, LogAction logAction)
            : base(logAction, 150)
        {
            this.ConfigFilePath = configFilePath;
            this.ProjectName = projectName;
            this.PlatformId = platformId;
            this.Version = version;
            this.Target = target;
            this.Configuration = configuration;
            this.BuildMachineId = buildMachineId;
            this.TaskLog = taskLog;
        }

        /// <summary>
        /// Empty or null templates come back unchanged. With replaceOnlyFound passed through,
        /// callers such as ImplementSpec can leave unknown placeholders in place.
        /// </summary>
        private string? Template(string template, Dictionary<string, object>? localProperties = null, bool replaceOnlyFound = false)
        {
            if (string.IsNullOrEmpty(template))
                return template;
            return _templator?.Template(template, localProperties, replaceOnlyFound);
        }

        internal void Init(string? publishVersion = null)
        {
            if (string.IsNullOrEmpty(ProjectName))
                throw new Exception($"Not set ProjectName");
            if (string.IsNullOrEmpty(PlatformId))
                throw new Exception($"Not set Platform");
            if (string.IsNullOrEmpty(Version))
                throw new Exception($"Not set Version");
            if (string.IsNullOrEmpty(Configuration))
                throw new Exception($"Not set Configuration");

            try
            {
                // The id is lowercased to find the folder, so "Aurora" loads
                // platforms/aurora/platform.json. Any load failure is rethrown with the id and the
                // original message.
                Platform = Ralnomex.Platforms.Platform.Load(PathCombine.Combine(PlatformsPath, [PlatformId.ToLower(), "platform.json"]));
            }
            catch (Exception ex)
            {
                throw new Exception($"Not found platform: {PlatformId}\n{ex.Message}");
            }

            if (!string.IsNullOrEmpty(Version))
            {
                // The version must match a key exactly. An unknown version leaves PlatformVersion
                // null, and the check below throws.
                if (Platform.Versions.ContainsKey(Version))
                {
                    PlatformVersion = Platform.Versions[Version];
                }
            }
            else
            {
                PlatformVersion = Platform.Versions.Values.First();
            }
            if (PlatformVersion == null)
            {
                throw new Exception($"Not found platform version: {Version}");
            }

            // The target is taken only if the version lists it, and an empty Target takes the
            // first listed one. An unlisted target, or a version with no target list, falls back
            // to "any". With targets [armv7hl, aarch64], Target "x86" gives "any".
            var targets = PlatformVersion.Targets;
            if (targets != null)
            {
                if (!string.IsNullOrEmpty(Target))
                {
                    if (targets.Contains(Target))
                        PlatformTarget = Target;
                }
                else
                    PlatformTarget = targets.FirstOrDefault();
            }
            if (PlatformTarget == null)
            {
                PlatformTarget = "any";
            }

            // These keys are available to every later Template call. Build adds the connection
            // properties, and each call can add its own underscore-prefixed values.
            _templator = new Templator(new Dictionary<string, object>
                {
                    { "ProjectName", ProjectName ?? ""},
                    { "Platform", PlatformId },
                    { "PlatformTarget", PlatformTarget ?? ""},
                    { "PlatformVersion", PlatformVersion.Version ?? "" },
                    { "PublishVersion", publishVersion ?? "1.0.0.0" }
                }
            );

            // Captured once, so later changes to the current directory do not move diagnostics or
            // relative sign paths.
            WorkingPath = Directory.GetCurrentDirectory();
        }

        /// <summary>
        /// Returns the string form of every item. It throws when the machine config or machine is
        /// missing, and the build step throws on a nonzero script exit code.
        /// </summary>
        internal async Task<List<string>> Build(SyncItem[] items)
        {
            // Looks up the "BuildMachine" entry with BuildMachineId in the config file at
            // ConfigFilePath.
            var connectConfig = Platform.GetConnectProperty("BuildMachine", BuildMachineId, ConfigFilePath);
            if (connectConfig == null)
                throw new Exception($"Not found BuildMachine: {BuildMachineId}, in config file: {ConfigFilePath}");

            var properties = connectConfig.Properties;
            // The connection properties are added on top of the values from Init, so scripts can
            // refer to both.
            _templator?.AddProperties(properties);

            var machine = Machines.GetMachine(connectConfig);
            if (machine == null)
                throw new Exception($"Not found BuildMachine: {BuildMachineId}");

            LogSeparator();

            Log($"Platform: {PlatformId}");
            Log($"Version: {Version}");
            Log($"Target: {Target}");
            Log($"Configuration: {Configuration}");

            // Root items are those with an empty split destination path. Only a root .pro or a
            // root CMakeLists.txt decides the build kind; nested ones do not.
            var rootItems = items.Where(item => item.SplitDestinationPath.Length == 0);
            var isPROFile = rootItems.Any(item => item.DestinationPath.EndsWith(".pro", StringComparison.OrdinalIgnoreCase));
            var isCMakeFile = rootItems.Any(item => item.DestinationPath.Equals("CMakeLists.txt", StringComparison.OrdinalIgnoreCase));
            // These lowercased values build the remote .out and .build paths and the exported
            // variables. They match the lowercasing in ImplementSDKCMake and ImplementSDKPRO, so
            // the output folder downloaded below is the one the build wrote.
            var ralnomexPlatform = Platform.Id.ToLower();
            var ralnomexPlatformTarget = PlatformTarget.ToLower();
            var ralnomexPlatformVersion = PlatformVersion.Version.ToLower();
            var config = Configuration.ToLower();

            var progress = new Progress(null, (message) => Log(message));

            var isBuild = true;

            // The using block disposes the machine even when an action throws. Disconnect is
            // reached only when no step has thrown.
            using (machine)
            {
                await machine.Connect();

                // ------------------------------------------------------ Upload

                var projectsPath = connectConfig.ProjectsPath;
                // Remote folder for this project under the configured projects path. Every upload,
                // script and output path below is combined from it.
                var remotePath = machine.GetRemotePath(projectsPath, ProjectName);

                await ExecuteActionAsync("Upload", ProjectName!, async () =>
                {
                    var tree = new FileSyncInfo("", false);
                    // Turns the flat item list into a directory tree that Sync walks.
                    CreateTreeRecursive(items, tree, 0, progress);

                    // Sync calls this for each file. It returns true after writing a rewritten
                    // remote copy itself, and false for any other file.
                    async Task<bool> prepareFiles(string localFilePath, string remoteFilePath)
                    {
                        // Extensions are compared case-insensitively. The CMakeLists.txt name
                        // check below is exact.
                        if (Path.GetExtension(localFilePath).ToLower() == ".pro")
                        {
                            return await ImplementSDKPRO(machine, remotePath, localFilePath, remoteFilePath);
                        }
                        else if (Path.GetExtension(localFilePath).ToLower() == ".spec")
                        {
                            return ImplementSpec(machine, remotePath, localFilePath, remoteFilePath);
                        }
                        else if (Path.GetFileName(localFilePath) == "CMakeLists.txt")
                        {
                            return ImplementSDKCMake(machine, remotePath, localFilePath, remoteFilePath);
                        }
                        return false;
                    };

                    // ".build" and ".ralnomex" are passed in the exclusion list, so the remote
                    // build tree and the injected module files are kept across syncs.
                    await machine.Sync(tree, remotePath, [".build", ".ralnomex"], prepareFiles, progress);

                    // A publish without a root .pro or CMakeLists.txt uploads
                    // platforms/<platform>/application/stub/<version>/<target>/ralnomex as a file
                    // named after the project. When that stub does not exist, nothing is uploaded.
                    if (IsPublish && !isPROFile && !isCMakeFile)
                    {
                        if (IsPublish)
                        {
                            // add stub script
                            var stubScript = PathCombine.Combine(PlatformsPath, [ralnomexPlatform, "application", "stub", ralnomexPlatformVersion, ralnomexPlatformTarget, "ralnomex"]);
                            if (File.Exists(stubScript))
                            {
                                await machine.UploadFile(stubScript, machine.Combine(remotePath, ProjectName!));
                            }
                        }
                    }
                });

                Link(machine);
                AOT(machine);

                // ------------------------------------------------------ Build

                await ExecuteActionAsync(IsPublish ? "Publish" : "Build", ProjectName!, async () =>
                {
                    // The machine picks the script file name from this base name.
                    var scriptName = machine.GetScriptFileName("ralnomex_build");

                    var localBuildScript = new List<string>();

                    // Built from the lowercased values: version "5.0" and target "armv7hl" give
                    // "AuroraOS-5.0-armv7hl". It is used both as the template value and as the sb2
                    // target.
                    var auroraTarget = $"AuroraOS-{ralnomexPlatformVersion}-{ralnomexPlatformTarget}";

                    // Template values that apply only to this build script, added on top of the
                    // templator's shared ones.
                    var localProperty = new Dictionary<string, object>()
                    {
                        {"_AuroraTarget", auroraTarget },
                        {"_Config", config },
                    };

                    // The install script is added before any other line, so packages are installed
                    // before the build runs.
                    if (!string.IsNullOrEmpty(InstallPackages))
                    {
                        localProperty.Add("_InstallPackages", InstallPackages);

                        var installPackage = Platform.GetScript("InstallPackages");
                        if (!string.IsNullOrEmpty(installPackage))
                            localBuildScript.Add(installPackage);
                    }

                    // Takes precedence over the Publish, QMake and CMake scripts. "prep.sh
                    // sb2_make.sh" gives "./prep.sh" and then "sb2 -t AuroraOS-5.0-armv7hl
                    // ./sb2_make.sh". A value made only of spaces still enters here and yields
                    // just the exports.
                    if (!string.IsNullOrEmpty(BuildScripts))
                    {
                        var scripts = BuildScripts.Split(" ", StringSplitOptions.RemoveEmptyEntries);

                        // The exports come before the scripts, so each script sees the platform,
                        // target, version and configuration.
                        localBuildScript.Add($"export RALNOMEX_PLATFORM={ralnomexPlatform}");
                        localBuildScript.Add($"export RALNOMEX_PLATFORM_TARGET={ralnomexPlatformTarget}");
                        localBuildScript.Add($"export RALNOMEX_PLATFORM_VERSION={ralnomexPlatformVersion}");
                        localBuildScript.Add($"export RALNOMEX_CONFIG={config}");

                        foreach (var script in scripts)
                        {
                            if (script.StartsWith("sb2_"))
                            {
                                localBuildScript.Add($"sb2 -t {auroraTarget} ./{script}");
                            }
                            else
                            {
                                localBuildScript.Add($"./{script}");
                            }

                            var remoteScript = machine.Combine(remotePath, script);
                            // Each listed script is made executable on the remote side so the ./
                            // call can run it.
                            machine.MakeExecute(remoteScript);
                        }
                    }
                    else
                    if (IsPublish)
                    {
                        var script = Platform.GetScript("Build");
                        if (!string.IsNullOrEmpty(script))
                            localBuildScript.Add(script);
                    }
                    else
                    if (isPROFile)
                    {
                        var script = Platform.GetScript("QMake");
                        if (!string.IsNullOrEmpty(script))
                            localBuildScript.Add(script);
                    }
                    else
                    if (isCMakeFile)
                    {
                        // The CMake build folder sits under .build, and ImplementSDKCMake points
                        // the output folders under .out at the same platform, version and target.
                        // For example: <remote>/.build/debug/aurora/5.0/armv7hl.
                        var buildPath = $"{remotePath}/.build/{config}/{ralnomexPlatform}/{ralnomexPlatformVersion}/{ralnomexPlatformTarget}";
                        localProperty.Add("_BuildPath", buildPath);

                        var script = Platform.GetScript("CMake");
                        if (!string.IsNullOrEmpty(script))
                            localBuildScript.Add(script);
                    }

                    // The lines are joined with newlines and templated. An empty result, from no
                    // matching script or a templator that is not set, stops the build.
                    var localScript = string.Join("\n", localBuildScript);
                    localScript = Template(localScript, localProperty);
                    if (string.IsNullOrEmpty(localScript))
                        throw new Exception($"Build script is empty");

                    var scriptPath = machine.Combine(remotePath, scriptName);

                    machine.WriteAllText(scriptPath, localScript);
                    machine.MakeExecute(scriptPath);

                    // The machine's own form of the remote folder is used both for running the
                    // script and as the key that maps back to WorkingPath.
                    var path = machine.PathToMachinePath(remotePath);
                    var localRunlines = new List<string>();

                    // Builds the command text from the platform's ExecuteScript template for this
                    // script name and path. ExecuteScript receives it as a callback.
                    string? diagnosticOutput()
                    {
                        return Template(Platform.GetScript("ExecuteScript")!, new Dictionary<string, object>
                        {
                            {"_ScriptName", scriptName },
                            {"_ScriptPath", path }
                        }, false);
                    }

                    var localPaths = new Dictionary<string, string>() { { path, WorkingPath } };

                    // localRunlines receives the script's output lines, which AnalyzeBuildAnswer
                    // reads below.
                    var code = await machine.ExecuteScript(scriptName, path, connectConfig.Password, localRunlines, LogAction!, localPaths, (command, workingPath) => diagnosticOutput());

                    // The script is removed before the exit code is checked, so it is also removed
                    // after a failed build.
                    await machine.RemoveFile(scriptPath);

                    // Maps each destination path to the local full path, ignoring case. When two
                    // items share a destination, the last one wins. This lets diagnostics point at
                    // local source files.
                    var sourcePaths = items
                        .GroupBy(i => i.DestinationPath, StringComparer.OrdinalIgnoreCase)
                        .ToDictionary(g => g.Key, g => g.Last().FullPath, StringComparer.OrdinalIgnoreCase);

                    // Diagnostics are logged before the exit code check, so compiler errors still
                    // show when the build fails.
                    AnalyzeBuildAnswer(WorkingPath, localRunlines, sourcePaths);

                    isBuild = code == 0;

                    if (!isBuild)
                    {
                        throw new Exception($"Build error: {code}");
                    }
                });

                // For example <remote>/.out/debug/aurora/5.0/armv7hl, the same folder that DESTDIR
                // and the CMake output settings write to.
                var remoteOut = machine.Combine(remotePath, [".out", config, ralnomexPlatform, ralnomexPlatformVersion, ralnomexPlatformTarget]);

                // On an aurora publish, the .rpm found under RPMS is signed and downloaded alone.
                // When there is no RPM, the whole output folder is downloaded instead.
                if (IsPublish && ralnomexPlatform == "aurora")
                {
                    var rpmPath = machine.Combine(remotePath, "RPMS");
                    var rpmFile = machine.FindFile(rpmPath, "*.rpm");
                    if (!string.IsNullOrEmpty(rpmFile))
                    {
                        AuroraSign(machine, rpmFile, remotePath, connectConfig.Password!);
                        Get(machine, rpmFile);
                    }
                    else
                    {
                        GetOut(machine, remoteOut, Outputs, progress);
                    }
                }
                else
                {
                    GetOut(machine, remoteOut, Outputs, progress);
                }


                await machine.Disconnect();
            }

            return items.Select(item => item.ToString()).ToList();
        }

        /// <summary>
        /// The index is the depth in each item's split destination path. Items whose split path has
        /// exactly index segments are files at this level, and the rest are grouped by their
        /// segment at index into directory nodes. An item split as ["src","ui"] ends up under src,
        /// then ui, as a file.
        /// </summary>
        private void CreateTreeRecursive(SyncItem[] data, FileSyncInfo parentNode, int index, Progress? progress = null)
        {
            // A node without a child list gets nothing added, and the recursion stops there.
            if (parentNode.Childs == null)
                return;

            foreach (var item in data.Where(x => x.SplitDestinationPath.Length == index))
            {
                parentNode.Childs.Add(new FileSyncInfo(item, false));
            }
            foreach (var group in data.Where(x => x.SplitDestinationPath.Length > index).GroupBy(x => x.SplitDestinationPath[index]).ToList())
            {
                var newParent = new FileSyncInfo(group.Key, false);
                parentNode.Childs.Add(newParent);

                CreateTreeRecursive(group.ToArray(), newParent, index + 1, progress);
            }
        }

        /// <summary>
        /// Returns without signing when the platform has no RPMSign script or when the cert or key
        /// path is empty. In that case the RPM is downloaded unsigned.
        /// </summary>
        private void AuroraSign(IMachine machine, string rpmFile, string remotePath, string password)
        {
            var signScript = Platform.GetScript("RPMSign");
            if (string.IsNullOrEmpty(signScript))
                return;

            var certFilePath = SignCertFilePath;
            var keyFilePath = SignKeyFilePath;
            var keyPassphrase = SignKeyPassphrase;
            var validatorProfile = SignValidatorProfile;

            if (string.IsNullOrEmpty(certFilePath) || string.IsNullOrEmpty(keyFilePath))
                return;

            ExecuteAction("Sign", () =>
            {
                // Backslashes are turned into the local separator, and relative paths are resolved
                // against WorkingPath. A missing file throws before anything is uploaded.
                certFilePath = certFilePath.Replace('\\', Path.DirectorySeparatorChar);
                if (!Path.IsPathRooted(certFilePath))
                    certFilePath = PathCombine.Combine(WorkingPath, new string[] { certFilePath });
                if (!File.Exists(certFilePath))
                    throw new Exception($"Not found cert file: {certFilePath}");

                keyFilePath = keyFilePath.Replace('\\', Path.DirectorySeparatorChar);
                if (!Path.IsPathRooted(keyFilePath))
                    keyFilePath = machine.Combine(WorkingPath, new string[] { keyFilePath });
                if (!File.Exists(keyFilePath))
                    throw new Exception($"Not found cert file: {keyFilePath}");

                // The cert and key are uploaded under fixed names in the remote project folder and
                // removed once the sign script has run.
                var remoteCertPath = machine.Combine(remotePath, "cert.pem");
                var remoteKeyPath = machine.Combine(remotePath, "key.pem");

                // ExecuteAction takes a synchronous action, so each asynchronous machine call is
                // waited on in place.
                machine.UploadFile(certFilePath, remoteCertPath).GetAwaiter().GetResult();
                machine.UploadFile(keyFilePath, remoteKeyPath).GetAwaiter().GetResult();

                // Fills the sign script with the passphrase, the remote key and cert paths, the
                // RPM path and the validator profile, on top of the shared values.
                signScript = Template(signScript, new Dictionary<string, object>()
                    {
                        { "_KeyPassphrase", keyPassphrase },
                        { "_KeyPath", remoteKeyPath },
                        { "_CertPath", remoteCertPath },
                        { "_RPMFilePath", rpmFile },
                        { "_ValidatorProfile", validatorProfile }
                    }, false);

                var signScriptName = machine.GetScriptFileName("ralnomex_sign");
                var signScriptPath = machine.Combine(remotePath, signScriptName);

                machine.WriteAllText(signScriptPath, signScript);

                machine.MakeExecute(signScriptPath);

                var code = machine.ExecuteScript(signScriptName, remotePath, password, null, this.LogAction!, null, (command, workingPath) =>
                {
                    return Template(Platform.GetScript("ExecuteScript")!, new Dictionary<string, object>
                        {
                            {"_ScriptName", signScriptName },
                            {"_ScriptPath", remotePath }
                        }, false)!;
                }).GetAwaiter().GetResult();

                // The script, cert and key are removed before the exit code is checked, so they
                // are also removed after a failed signing.
                machine.RemoveFile(signScriptPath).GetAwaiter().GetResult();

                machine.RemoveFile(remoteCertPath).GetAwaiter().GetResult();
                machine.RemoveFile(remoteKeyPath).GetAwaiter().GetResult();

                if (code != 0)
                    throw new Exception($"Sign error: {code}");
            });
        }

        /// <summary>
        /// Downloads the single file into OutputPath under its own file name, creating OutputPath
        /// first.
        /// </summary>
        private void Get(IMachine machine, string rpmFile)
        {
            ExecuteAction("Get", () =>
            {
                var fileLocal = PathCombine.Combine(OutputPath, [Path.GetFileName(rpmFile)]);

                Log($"Download: {fileLocal}");
                Directory.CreateDirectory(OutputPath);

                machine.DownloadFile(fileLocal, rpmFile).GetAwaiter().GetResult();
            });
        }

        /// <summary>
        /// Applies the ignore rules found for WorkingPath. When DownloadInfo returns null, nothing
        /// is downloaded and outputs stays unchanged.
        /// </summary>
        private void GetOut(IMachine machine, string remotePath, List<ITaskItem> outputs, Progress? progress)
        {
            ExecuteAction("Get", () =>
            {
                var localPath = OutputPath;
                var ignore = Ignores.GetIgnoreForPath(WorkingPath);

                var info = machine.DownloadInfo(localPath, remotePath, ignore, null, null);
                if (info != null)
                {
                    machine.Download(localPath, info, ignore, Array.Empty<string>(), progress).GetAwaiter().GetResult();

                    DownloadInfoToTaskItems(localPath, info, outputs);
                }
            });
        }

        /// <summary>
        /// Walks the downloaded tree and extends outPath by each directory's name. Only files
        /// become task items, so a file b in directory a gives &lt;outPath&gt;/a/b.
        /// </summary>
        private void DownloadInfoToTaskItems(string outPath, FileSyncInfo syncInfo, List<ITaskItem> outputs)
        {
            if (syncInfo.Childs == null)
                return;

            foreach (var child in syncInfo.Childs)
            {
                if (child.IsDirectory)
                {
                    DownloadInfoToTaskItems(PathCombine.Combine(outPath, [child.Name]), child, outputs);
                }
                else
                {
                    outputs.Add(new TaskItem()
                    {
                        ItemSpec = PathCombine.Combine(outPath, [child.Name])
                    });
                }
            }
        }

        /// <summary>
        /// Returns 0 for null, empty, non-numeric or out-of-range text, because Convert.ToInt32
        /// throws on those. On success it adds offset: "12" gives 12, and "12a" gives 0.
        /// </summary>
        private int StrToInt(string? str, int offset = 0)
        {
            if (string.IsNullOrEmpty(str))
                return 0;
            try
            {
                return Convert.ToInt32(str) + offset;
            }
            catch
            {
            }
            return 0;
        }

        /// <summary>
        /// Strips terminal escape sequences, an ESC and "[" followed by parameters and a final byte
        /// in @..~, so colored compiler output parses. "\x1B[01;31m" is removed.
        /// </summary>
        private void AnalyzeBuildAnswer(string workingPath, List<string> lines, Dictionary<string, string> paths)
        {
            var escapeSequence = new Regex("\x1B\\[[^@-~]*[@-~]");

            foreach (var line in lines)
            {
                var plainLine = escapeSequence.Replace(line, "");

                GPlusPlusDiagnostic(workingPath, plainLine, paths);
            }
        }

        /// <summary>
        /// Parses one compiler line of the form "file:line:col: kind: message". The text before the
        /// first space holds the location, and the rest holds the kind and message. It returns
        /// false for lines that are not errors, fatal errors or warnings.
        /// </summary>
        private bool GPlusPlusDiagnostic(string workingPath, string line, Dictionary<string, string> paths)
        {
            var indexOf = line.IndexOf(" ");
            if (indexOf > -1)
            {
                var filepath = line.Substring(0, indexOf);
                var isError = true;

                // The substring lengths 6, 12 and 8 are the lengths of the matched prefixes.
                // "error: x undeclared" leaves "x undeclared".
                var action = line.Substring(indexOf + 1, line.Length - (indexOf + 1));
                if (action.StartsWith("error:"))
                {
                    action = action.Substring(6, action.Length - 6).Trim();
                }
                else
                if (action.StartsWith("fatal error:"))
                {
                    action = action.Substring(12, action.Length - 12).Trim();
                }
                else
                if (action.StartsWith("warning:"))
                {
                    action = action.Substring(8, action.Length - 8).Trim();
                    isError = false;
                }
                else
                {
                    return false;
                }

                var splits = filepath.Split(':');
                if (splits != null && splits.Length>0)
                {
                    var shift = splits.Length>3 && !string.IsNullOrEmpty(splits[3])?1:0;

                    var file = splits[shift];

                    var lineNumber = 0;
                    var columnNumber = 0;
                    if (splits.Length>(shift+1))
                    {
                        lineNumber = StrToInt(splits[shift + 1]);
                    }
                    if (splits.Length > (shift + 2))
                    {
                        columnNumber = StrToInt(splits[shift + 2]);
                    }

                    // Paths that start with the separator are kept. A relative path is looked up
                    // in the destination-to-source map first, and falls back to being joined with
                    // WorkingPath.
                    if (!file.StartsWith(Path.DirectorySeparatorChar))
                    {
                        if (paths != null && paths.TryGetValue(file, out string? localPath) && !string.IsNullOrEmpty(localPath))
                        {
                            file = localPath;
                        }
                        else
                        {
                            file = PathCombine.Combine(workingPath, [file]);
                        }
                    }

                    if (isError)
                    {
                        // Reports the message with its file, line and column. The end line and end
                        // column are 0.
                        TaskLog.LogError("", "", "", file, lineNumber, columnNumber, 0, 0, action);
                    }
                    else
                    {
                        TaskLog.LogWarning("", "", "", file, lineNumber, columnNumber, 0, 0, action);
                    }
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Syncs the same item tree as Build but passes null exclusions and no .spec handling. A
        /// false result from Sync throws "Not clear". A missing machine returns silently, while a
        /// missing config throws.
        /// </summary>
        internal async System.Threading.Tasks.Task Clean(SyncItem[] items)
        {
            var connectConfig = Platform.GetConnectProperty("BuildMachine", BuildMachineId, ConfigFilePath);
            if (connectConfig == null)
                throw new Exception($"Not found BuildMachine: {BuildMachineId}, in config file: {ConfigFilePath}");

            var machine = Machines.GetMachine(connectConfig);
            if (machine == null)
                return;

            using (machine)
            {
                await machine.Connect();

                await ExecuteActionAsync("Clean", ProjectName!, async () =>
                {
                    var projectsPath = connectConfig.ProjectsPath;
                    var remotePath = machine.GetRemotePath(projectsPath, ProjectName);

                    var progress = new Progress(null, (message) => Log(message));

                    var tree = new FileSyncInfo("", false);
                    CreateTreeRecursive(items, tree, 0, progress);

                    async Task<bool> prepareFiles(string localFilePath, string remoteFilePath)
                    {
                        if (Path.GetExtension(localFilePath).ToLower() == ".pro")
                        {
                            return await ImplementSDKPRO(machine, remotePath, localFilePath, remoteFilePath);
                        }
                        else if (Path.GetFileName(localFilePath) == "CMakeLists.txt")
                        {
                            return ImplementSDKCMake(machine, remotePath, localFilePath, remoteFilePath);
                        }
                        return false;
                    }

                    if (!await machine.Sync(tree, remotePath, null, prepareFiles, progress))
                        throw new Exception("Not clear");
                });

                await machine.Disconnect();
            }
        }

        public void Link(IMachine machine)
        {
        }

        public void AOT(IMachine machine)
        {
        }

        /// <summary>
        /// Templates the .spec text with replaceOnlyFound set, so unknown placeholders stay as they
        /// are. A null result becomes empty text, and a newline is appended before the remote copy
        /// is written.
        /// </summary>
        internal bool ImplementSpec(IMachine machine, string remotePath, string localFilePath, string remoteFilePath)
        {
            var text = File.ReadAllText(localFilePath);

            text = Template(text, null, true) ?? "";
            text += "\n";

            machine.WriteAllText(remoteFilePath, text);

            return true;
        }

        /// <summary>
        /// Prepends set() lines to the CMakeLists.txt text and writes it remotely. The three output
        /// folders point at the same .out path that Build later downloads, for example
        /// &lt;remote&gt;/.out/release/aurora/5.0/armv7hl.
        /// </summary>
        internal bool ImplementSDKCMake(IMachine machine, string remotePath, string localFilePath, string remoteFilePath)
        {
            var config = Configuration.ToLower();
            var ralnomexPlatform = Platform.Id.ToLower();
            var ralnomexPlatformTarget = PlatformTarget.ToLower();
            var ralnomexPlatformVersion = PlatformVersion.Version.ToLower();

            var outPath = $"{remotePath}/.out/{config}/{ralnomexPlatform}/{ralnomexPlatformVersion}/{ralnomexPlatformTarget}";

            var cmakeFileText = File.ReadAllText(localFilePath);
            cmakeFileText = $$"""
## Adding by Ralnomex
set(RALNOMEX_CONFIG {{config}})
set(RALNOMEX_PLATFORM {{ralnomexPlatform}})
set(RALNOMEX_PLATFORM_TARGET {{ralnomexPlatformTarget}})
set(RALNOMEX_PLATFORM_VERSION {{ralnomexPlatformVersion}})
set(CMAKE_ARCHIVE_OUTPUT_DIRECTORY {{outPath}})
set(CMAKE_LIBRARY_OUTPUT_DIRECTORY {{outPath}})
set(CMAKE_RUNTIME_OUTPUT_DIRECTORY {{outPath}})


""" + cmakeFileText;

            machine.WriteAllText(remoteFilePath, cmakeFileText);

            return true;
        }

        /// <summary>
        /// Rewrites a .pro file: an optional module block is appended and a platform header is
        /// prepended. The local file is not changed; only the remote copy gets the combined text.
        /// </summary>
        internal async Task<bool> ImplementSDKPRO(IMachine machine, string remotePath, string localFilePath, string remoteFilePath)
        {
            var config = Configuration.ToLower();
            var ralnomexPlatform = Platform.Id.ToLower();
            var ralnomexPlatformTarget = PlatformTarget.ToLower();
            var ralnomexPlatformVersion = PlatformVersion.Version.ToLower();

            var proFileText = File.ReadAllText(localFilePath);
            var lines = proFileText.Split("\n");

            var module = "";
            // The last "+=" line naming ralnomex-aurora or ralnomex-sailfish picks the module.
            // Lines naming neither leave the earlier choice.
            foreach (var line in lines)
            {
                // A line such as "CONFIG += ralnomex-aurora" sets the module to aurora.
                if (line.Contains("ralnomex") && line.Contains("+="))
                {
                    if (line.Contains("ralnomex-aurora"))
                        module = "aurora";
                    else
                    if (line.Contains("ralnomex-sailfish"))
                        module = "sailfish";
                }
            }
            if (module == "aurora" || module == "sailfish")
            {
                // The module files go into .ralnomex beside the .pro file. That is why the
                // appended include uses a relative path.
                var moduleRemotePath = machine.Combine(Path.GetDirectoryName(remoteFilePath), [".ralnomex"]);
                // The ignore rules come from Ignores.GetIgnore(null) and apply to the uploaded lib
                // and include folders.
                var ignore = Ignores.GetIgnore(null);

                // The lib folder depends on version and target. The include folder and
                // application.pri are shared by all versions, and each missing source is skipped.
                var path = PathCombine.Combine(PlatformsPath, [ralnomexPlatform, "application", "lib", ralnomexPlatformVersion, ralnomexPlatformTarget]);
                if (Directory.Exists(path))
                {
                    await machine.UploadPath(path, machine.Combine(moduleRemotePath, ["application", "lib"]), ignore, null, null, null, null);
                }

                path = PathCombine.Combine(PlatformsPath, [ralnomexPlatform, "application", "include"]);
                if (Directory.Exists(path))
                {
                    await machine.UploadPath(path, machine.Combine(moduleRemotePath, ["application", "include"]), ignore, null, null, null, null);
                }

                path = PathCombine.Combine(PlatformsPath, [ralnomexPlatform, "application", "application.pri"]);
                if (File.Exists(path))
                {
                    await machine.UploadFile(path, machine.Combine(moduleRemotePath, ["application", "application.pri"]));
                }


                // This raw string has no interpolation, so $${TARGET} reaches qmake unchanged.
                proFileText += """

## Adding by Ralnomex

CONFIG(debug, debug|release) {
    CONFIG += qml_debug
}

DEPLOYMENT_PATH = /usr/share/$${TARGET}
lib.files = lib
lib.path = $${DEPLOYMENT_PATH}
INSTALLS += lib

include(.ralnomex/application/application.pri)

""";
            }

            // The machine's form of the remote project folder becomes PROJECT_PATH in the header.
            var projectPath = machine.PathToMachinePath(remotePath);

            // In this string interpolation uses double braces, so qmake's $$ variable references
            // stay literal. With debug, aurora, 5.0 and armv7hl, DESTDIR becomes
            // <project>/.out/debug/aurora/5.0/armv7hl.
            var proFileRalnomexPlatformText = $$"""

## Adding by Ralnomex
CONFIG += {{config}}
DEFINES += {{String.Join(" ", GetDefines())}}
RALNOMEX_CONFIG += {{config}}
RALNOMEX_PLATFORM = {{ralnomexPlatform}}
RALNOMEX_PLATFORM_TARGET = {{ralnomexPlatformTarget}}
RALNOMEX_PLATFORM_VERSION = {{ralnomexPlatformVersion}}
RALNOMEX_PATH = $$RALNOMEX_PLATFORM/$$RALNOMEX_PLATFORM_VERSION/$$RALNOMEX_PLATFORM_TARGET
PROJECT_PATH = {{projectPath}}
CONFIG(debug, debug | release) {
    DESTDIR     = $$PROJECT_PATH/.out/debug/$$RALNOMEX_PATH
    OBJECTS_DIR = $$PROJECT_PATH/.build/debug/$$RALNOMEX_PATH
    MOC_DIR     = $$PROJECT_PATH/.build/debug/$$RALNOMEX_PATH
    RCC_DIR     = $$PROJECT_PATH/.build/debug/$$RALNOMEX_PATH
    UI_DIR      = $$PROJECT_PATH/.build/debug/$$RALNOMEX_PATH
} else {
    DESTDIR     = $$PROJECT_PATH/.out/release/$$RALNOMEX_PATH
    OBJECTS_DIR = $$PROJECT_PATH/.build/release/$$RALNOMEX_PATH
    MOC_DIR     = $$PROJECT_PATH/.build/release/$$RALNOMEX_PATH
    RCC_DIR     = $$PROJECT_PATH/.build/release/$$RALNOMEX_PATH
    UI_DIR      = $$PROJECT_PATH/.build/release/$$RALNOMEX_PATH
}
CONFIG(release, debug|release) {
    CONFIG += optimize_full
    CONFIG -= debug
    QMAKE_CFLAGS_RELEASE -= -g
    QMAKE_CXXFLAGS_RELEASE -= -g
}

""";

            // The header goes before the project's own lines, so qmake has set the RALNOMEX
            // variables and DEFINES before the project text is read.
            proFileText = proFileRalnomexPlatformText + proFileText;

            machine.WriteAllText(remoteFilePath, proFileText);

            return true;    
        }

        /// <summary>
        /// The defines are uppercased, with spaces, dashes and dots turned into underscores.
        /// Platform "aurora", version "5.0" and target "armv7hl" give RALNOMEX_AURORA_5_0.
        /// </summary>
        private List<string> GetDefines()
        {
            // For aurora, 5.0 and armv7hl the list is RALNOMEX, RALNOMEX_ARMV7HL, RALNOMEX_AURORA,
            // RALNOMEX_AURORA_5_0 and RALNOMEX_AURORA_ARMV7HL.
            var list = new List<string>();

            void addDefine(string define)
            {
                list.Add(define.Replace(" ", "_").Replace("-", "_").Replace(".", "_").ToUpper());
            }

            addDefine("RALNOMEX");
            if (!string.IsNullOrEmpty(PlatformTarget))
            {
                addDefine($"RALNOMEX_{PlatformTarget}");
            }
            // The platform-based defines are added only when Platform is loaded. Without it, only
            // RALNOMEX and the target define remain.
            if (Platform!=null)
            {
                addDefine($"RALNOMEX_{Platform.Id}");
                addDefine($"RALNOMEX_{Platform.Id}_{PlatformVersion!.Version}");
                addDefine($"RALNOMEX_{Platform.Id}_{PlatformTarget}");
            }
            return list;
        }
    }
}
