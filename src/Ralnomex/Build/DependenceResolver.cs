/*
 * Walks the assembly references of a built file with dnlib and copies each referenced assembly
 * into that file's folder, looking first under the Mono library's gac and 4.5 folders and then
 * among explicitly referenced assembly paths. Resolve loads the root assembly and calls
 * FoundAssembly for each of its references, and FoundAssembly recurses into the references of
 * every assembly it places. A visited list of name, version and token ids, shared across one
 * Resolve call, keeps an id from being processed twice. A missing assembly or a name or token
 * mismatch throws, ending the walk.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Collections.Generic;
using Microsoft.Build.Framework;
using dnlib.DotNet;

namespace Ralnomex.Build
{
    internal class DependenceResolver
    {
        /// <summary>
        /// Sink for progress messages; when null, Log does nothing.
        /// </summary>
        Action<string> LogMessage { get; set; }

        /// <summary>
        /// Set in the constructor to the gac and 4.5 subfolders of the Mono library path, searched
        /// in that order.
        /// </summary>
        private List<string> _searchPaths;
        /// <summary>
        /// Full paths supplied by the caller, consulted only when no search-path candidate has the
        /// expected token.
        /// </summary>
        private List<string> ReferencedAssemblies { get; set; }

        /// <summary>
        /// Returns the mono folder beside the tool's directory, as in &lt;tool dir&gt;/../mono. It
        /// unpacks mono.pack when the folder is absent; when neither exists the path is returned
        /// all the same, for the caller to name.
        /// </summary>
        internal static string GetMonoLibraryPath()
        {
            // Directory of the file this assembly was loaded from, taken as the tool directory.
            var toolPath = Path.GetDirectoryName(new Uri(typeof(DependenceResolver).GetTypeInfo().Assembly.Location).LocalPath);
            
            // Returns null when the tool directory cannot be determined.
            if (string.IsNullOrEmpty(toolPath))
            {
                return null;
            }
            
            // The folder sits beside the tool directory, e.g. tool directory /opt/tool/bin gives
            // /opt/tool/mono after GetFullPath removes the "..".
            var monoLibraryPath = Path.GetFullPath(PathCombine.Combine(toolPath, "..", "mono"));

            if (Directory.Exists(monoLibraryPath))
            {
                return monoLibraryPath;
            }

            // Unpack failures are swallowed; the constructor and CheckMonoTask detect the outcome
            // with Directory.Exists on the returned path.
            try
            {
                // Unpack mono lib if it is packed
                string monoPackPath = monoLibraryPath + ".pack";
                
                if (File.Exists(monoPackPath))
                {
                    Pack.Unpack(monoPackPath);
                }
            }
            catch
            {
                // Ignore this exception
            }
            
            return monoLibraryPath;
        }

        /// <summary>
        /// An empty monoLibraryPath falls back to GetMonoLibraryPath; the resulting folder must
        /// exist or construction throws.
        /// </summary>
        public DependenceResolver(string monoLibraryPath, List<string> referencedAssemblies, Action<string> logMessage)
        {
            ReferencedAssemblies = referencedAssemblies;
            LogMessage = logMessage;

            if (string.IsNullOrEmpty(monoLibraryPath))
            {
                monoLibraryPath = GetMonoLibraryPath();
            }

            if (!Directory.Exists(monoLibraryPath))
            {
                throw new Exception("Mono lib not found in " + monoLibraryPath);
            }

            _searchPaths = new List<string>()
            {
                PathCombine.Combine(monoLibraryPath, "gac"),
                PathCombine.Combine(monoLibraryPath, "4.5"),
            };
        }
        
        public void Log(string text)
        {
            LogMessage?.Invoke(text);
        }

        public void Resolve(string filePath)
        {
            // Created fresh on each call, so separate Resolve calls walk and log shared
            // dependencies again.
            var visited = new List<string>();
            var path = Path.GetDirectoryName(filePath);
            
            // A path with no directory part leaves nowhere to copy into, so the call returns
            // before loading anything.
            if (string.IsNullOrEmpty(path))
            {
                return;
            }

            var assembly = AssemblyDef.Load(filePath);
            // The root module is disposed when Resolve returns, which is after the whole recursive
            // walk has finished.
            using var module = assembly.ManifestModule;
            
            var version = assembly.Version;
            var publicKeyTokenText = GetPublicKeyToken(assembly);
            var nameText = assembly.Name;
            
            Log($"{nameText}, Version: {version}, PublicKeyToken: {publicKeyTokenText}");

            var refs = assembly.ManifestModule.GetAssemblyRefs().ToList();
                
            if (refs.Count > 0)
            {
                foreach (var assemblyRef in refs)
                {
                    var name = assemblyRef.Name;
                    var referenceVersion = assemblyRef.Version.ToString();
                    var referenceToken = GetPublicKeyToken(assemblyRef);

                    // Each top-level reference starts at indent 0 and resolves into the root
                    // file's directory.
                    FoundAssembly(0, path, name, referenceVersion, referenceToken, _searchPaths, visited);
                }
            }
        }

        /// <summary>
        /// Searches each search path recursively for files with exactly this name; results keep
        /// search-path order, so gac matches come before 4.5 matches.
        /// </summary>
        private List<string> FindFiles(string name)
        {
            List<string> result = new List<string>();

            foreach (var searchPath in _searchPaths)
            {
                string[] files = Directory.GetFiles(searchPath, name, SearchOption.AllDirectories);
                
                if (files.Length > 0)
                {
                     result.AddRange(files);
                }
            }

            return result;
        }

        private string GetPublicKeyToken(AssemblyDef assembly)
        {
            // A missing token becomes an empty string, the same form the reference overload
            // produces, so unsigned assemblies compare equal in FoundAssembly.
            return assembly.PublicKeyToken == null ? "" : assembly.PublicKeyToken.ToString();
        }
        
        private string GetPublicKeyToken(AssemblyRef assembly)
        {
            // An empty or absent PublicKeyOrToken gives an empty string; otherwise its text form
            // is returned as it is.
            return !assembly.PublicKeyOrToken.IsNullOrEmpty ? assembly.PublicKeyOrToken.ToString() : "";
        }

        /// <summary>
        /// Recursive step. shift is the log indent and grows by 2 per level. visited holds the ids
        /// seen, which also stops reference cycles.
        /// </summary>
        private void FoundAssembly(int shift, string path, string name, string version, string publicKeyToken, List<string> searchPaths, List<string> visited)
        {
            var outputPath = path;

            // this is mono mscorlib then
            if (name == "mscorlib")
            {
                // mscorlib is placed in a mono/4.5 subfolder of the target directory, created if
                // needed, instead of beside the other assemblies.
                outputPath = PathCombine.Combine(outputPath, "mono", "4.5");
                Directory.CreateDirectory(outputPath);
            }

            var file = name + ".dll";
            var id = $"{name}_{version}_{publicKeyToken}";

            // Checked before logging, so repeats and reference cycles are neither logged nor
            // walked again.
            if (visited.Contains(id))
            {
                return;
            }

            Log($"{new String(' ', shift)}{name}, Version: {version}, PublicKeyToken: {publicKeyToken}");

            visited.Add(id);

            var destPath = PathCombine.Combine(outputPath, file);
            AssemblyDef assemblyDef = null;

            // A file already at the destination is used as it is, without searching; its name and
            // token are still checked below.
            if (File.Exists(destPath))
            {
                assemblyDef = AssemblyDef.Load(destPath);
            }
            else
            {
                var files = FindFiles(file);

                if (files.Count > 0)
                {
                    foreach (var findPath in files)
                    {
                        var assemblyFind = AssemblyDef.Load(findPath);
                        using var moduleFind = assemblyFind.ManifestModule;

                        // A candidate is chosen by token alone; its version is not compared.
                        if (GetPublicKeyToken(assemblyFind) == publicKeyToken)
                        {
                            // Copies without overwrite; the destination was just found not to
                            // exist.
                            File.Copy(findPath, destPath);
                            assemblyDef = AssemblyDef.Load(destPath);
                            break;
                        }
                    }
                }

                if (assemblyDef == null)
                {
                    // Fallback: the first referenced path with that file name is used. The checks
                    // below still apply to it.
                    foreach (var referencedPath in ReferencedAssemblies)
                    {
                        if (Path.GetFileName(referencedPath) == file)
                        {
                            assemblyDef = AssemblyDef.Load(referencedPath);
                            File.Copy(referencedPath, destPath);
                            break;
                        }
                    }
                }
            }

            // Reached when the destination, the search paths and the referenced list all failed to
            // supply the file.
            if (assemblyDef == null)
            {
                throw new Exception("Not found: " + destPath);
            }

            using var moduleDef = assemblyDef.ManifestModule;
            var nameText = assemblyDef.Name;
            var versionText = assemblyDef.Version.ToString();
            var publicKeyTokenText = GetPublicKeyToken(assemblyDef);

            if (nameText != name)
            {
                throw new Exception("Not equals names: " + name);
            }

            // GetPublicKeyToken never returns null, so this check always runs; an empty expected
            // token requires the found assembly to have no token either.
            if (publicKeyToken != null && publicKeyTokenText != publicKeyToken)
            {
                throw new Exception("Not equals publicKeyToken: " + publicKeyToken);
            }

            var refs = assemblyDef.ManifestModule.GetAssemblyRefs().ToList();

            if (refs.Count > 0)
            {
                foreach (var assemblyRef in refs)
                {
                    var referenceName = assemblyRef.Name;
                    var referenceVersion = assemblyRef.Version.ToString();
                    var referenceToken = GetPublicKeyToken(assemblyRef);

                    // Children resolve into the original path, not outputPath, so mscorlib's own
                    // references land beside the root file; the log indent grows by 2 per level.
                    FoundAssembly(shift + 2, path, referenceName, referenceVersion, referenceToken, searchPaths, visited);
                }
            }
        }
    }
}
