/*
 * MSBuild task that turns native library folders into item lists for the build: content items with
 * Link and optional PublishFolderType metadata, and Android library items. Each entry of the
 * semicolon-separated NativeLibrary property is read as library/platform/version with an optional
 * target subfolder, and the highest version folder not above the requested Version is chosen.
 * Files at the version level are added first, then files in the target subfolder. A failure for
 * one library is logged as a warning and the remaining libraries are still processed.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Build.Framework;
using System.Collections.Generic;

namespace Ralnomex.Build
{
    public class NativeLibraryTask : Microsoft.Build.Utilities.Task
    {
        public string ProjectPath { get; set; }
        public string Configuration { get; set; }
        public string Platform { get; set; }
        public string Version { get; set; }
        public string Target { get; set; }

        public string NativeLibrary { get; set; }

        [Output]
        public ITaskItem[] ContentsReferences { get; set; }

        [Output]
        public ITaskItem[] AndroidLibrariesReferences { get; set; }

        public override bool Execute()
        {
            // Any missing required setting makes the task succeed quietly, with both outputs left
            // unset.
            if (string.IsNullOrEmpty(NativeLibrary) || string.IsNullOrEmpty(ProjectPath) || string.IsNullOrEmpty(Platform) || string.IsNullOrEmpty(Version) || string.IsNullOrEmpty(Target))
            {
                return true;
            }

            try
            {
                // Platform and target are lower-cased, so the platform checks below and the folder
                // lookups all use lower-case names.
                var platform = Platform.ToLower();
                var target = Target.ToLower();
                // Version must parse as System.Version, e.g. 1.2; otherwise the outer catch logs a
                // warning and the task returns false.
                var version = new Version(Version);
                var references = new List<ITaskItem>();
                var androidLibrariesReferences = new List<ITaskItem>();

                foreach (var libraryPath in NativeLibrary.Split(";", StringSplitOptions.RemoveEmptyEntries))
                {
                    try
                    {
                        DeployLibrary(libraryPath, references, androidLibrariesReferences, this.ProjectPath, platform, version, target);
                    }
                    catch (Exception ex)
                    {
                        Log.LogWarningFromException(ex);
                    }
                }

                this.ContentsReferences = references.ToArray();
                this.AndroidLibrariesReferences = androidLibrariesReferences.ToArray();
            }
            catch (Exception ex)
            {
                Log.LogWarningFromException(ex);
                return false;
            }

            return true;
        }

        private void DeployLibrary(string libraryPath, List<ITaskItem> contentsReferences, List<ITaskItem> androidLibrariesReferences, string projectPath, string platform, Version version, string target)
        {
            if (!Path.IsPathRooted(libraryPath))
            {
                libraryPath = PathCombine.Combine(projectPath, libraryPath);
            }

            // Only the platform subfolder is examined, e.g. libs/foo with platform ios becomes the
            // project's libs/foo/ios.
            libraryPath = PathCombine.Combine(libraryPath, platform);
            libraryPath = Path.GetFullPath(libraryPath);
            
            // A library with no folder for this platform is skipped without a message.
            if (Directory.Exists(libraryPath))
            {
                Log.LogMessage("Add Native Library " + libraryPath);

                // Every subfolder name must parse as a version or this throws and the library is
                // skipped with a warning. Example: folders 1.0, 1.5 and 2.0 with requested version
                // 1.8 give 1.5.
                var resultVersion = Directory.GetDirectories(libraryPath).Select(v => new Version(Path.GetFileName(v))).Where(v => v <= version).OrderDescending().FirstOrDefault();
                
                // default(Version) is null, so this fires when no folder is at or below the
                // requested version.
                if (resultVersion == default(Version))
                {
                    throw new Exception($"Not found native library version for: {version}");
                }

                libraryPath = PathCombine.Combine(libraryPath, resultVersion.ToString());

                #region General

                if (Directory.Exists(libraryPath))
                {
                    if (platform == "ios")
                    {
                        // Searched at the top level only; .xcframework bundles are folders, so
                        // DeployPath's folder fallback is what collects their files.
                        DeployPath(libraryPath, contentsReferences, "*.xcframework", "AppleFramework", SearchOption.TopDirectoryOnly);
                        DeployPath(libraryPath, contentsReferences, "*.resources.zip", "CompressedAppleBindingResourcePackage", SearchOption.TopDirectoryOnly);
                    }
                    else if (platform == "android")
                    {
                        // Android archives go to the separate list and get no PublishFolderType
                        // metadata.
                        DeployPath(libraryPath, androidLibrariesReferences, "*.aar", null, SearchOption.TopDirectoryOnly);
                        DeployPath(libraryPath, androidLibrariesReferences, "*.jar", null, SearchOption.TopDirectoryOnly);
                    }
                }

                #endregion

                #region Target

                var targetFolder = PathCombine.Combine(libraryPath, target);

                if (Directory.Exists(targetFolder))
                {
                    if (platform == "ios")
                    {
                        // In the target folder, iOS frameworks are searched at any depth, and the
                        // resources zip call also uses the default recursive search.
                        DeployPath(targetFolder, contentsReferences, "*.framework", "AppleFramework", searchOption: SearchOption.AllDirectories);
                        DeployPath(targetFolder, contentsReferences, "*.resources.zip", "CompressedAppleBindingResourcePackage");
                    }
                    else if (platform == "macos")
                    {
                        DeployPath(targetFolder, contentsReferences, "*.dylib", "PluginLibrary", SearchOption.AllDirectories);
                    }
                    else if (platform == "android")
                    {
                        DeployPath(targetFolder, androidLibrariesReferences, "*.aar", null, SearchOption.AllDirectories);
                        DeployPath(targetFolder, androidLibrariesReferences, "*.jar", null, SearchOption.AllDirectories);
                    }
                    else
                    {
                        // Other platforms take every file under the target folder with only Link
                        // metadata; an empty folder here logs a warning.
                        DeployPath(targetFolder, contentsReferences);
                    }
                }
                #endregion
            }
        }

        /// <summary>
        /// Adds matching files as task items; when no file matches a filter other than *.*, folders
        /// matching it are expanded into all files beneath them. Only the *.* filter warns when
        /// nothing is found.
        /// </summary>
        private void DeployPath(string libraryPath, List<ITaskItem> references, string filter = "*.*", string publishFolderType = null, SearchOption searchOption = SearchOption.AllDirectories)
        {
            var files = Directory.GetFiles(libraryPath, filter, searchOption);

            if (files.Length == 0)
            {
                if (filter != "*.*")
                {
                    // The folder search is top-level only, whatever searchOption says.
                    var dirs = Directory.GetDirectories(libraryPath, filter);

                    if (dirs.Length == 0)
                    {
                        return;
                    }

                    var items = new List<string>();
                    
                    foreach (var d in dirs)
                    {
                        items.AddRange(Directory.GetFiles(d, "*.*", SearchOption.AllDirectories));
                    }

                    files = items.ToArray();
                }
            }

            if (files.Length == 0)
            {
                if (filter == "*.*")
                {
                    Log.LogWarning("Not found native library in: " + libraryPath);
                }

                return;
            }
            
            foreach (var file in files)
            {
                // Link is relative to the folder searched, e.g. Foo.xcframework/Info.plist under
                // the version folder keeps that relative path, preserving the bundle's layout.
                var link = Path.GetRelativePath(libraryPath, file);
                var metadata = new Dictionary<string, string>()
                {
                    { "Link", link },
                };

                if (!string.IsNullOrEmpty(publishFolderType))
                {
                    metadata.Add("PublishFolderType", publishFolderType);
                }

                var reference = new Microsoft.Build.Utilities.TaskItem(file, metadata);
                references.Add(reference);
            }
        }
    }
}
