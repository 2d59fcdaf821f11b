/*
 * Extracts a zip archive into a folder named after the archive and placed beside it, deleting that
 * folder first if it exists. Zero-length entries ending in a separator become directories, entries
 * whose Unix mode bits mark a symbolic link are collected and turned into links after every file
 * is written, and all other entries are written as files. Every entry path and link target must
 * resolve inside the extraction folder, or an IOException stops the unpacking.
 */
using System.IO.Compression;

namespace Ralnomex;

public static class Pack
{
    private class Symlink
    {
        internal Symlink(string path, string pathToTarget)
        {
            Path = path;
            PathToTarget = pathToTarget;
        }

        internal string Path;
        internal string PathToTarget;
    }

    public static void Unpack(string packFileName)
    {
        // E.g. '/tmp/app.zip' unpacks into '/tmp/app'.
        var directory = PathCombine.Combine(Path.GetDirectoryName(packFileName), Path.GetFileNameWithoutExtension(packFileName));
        if (Directory.Exists(directory))
        {
            Directory.Delete(directory, true);
        }

        var symlinks = new List<Symlink>();
        using (var archive = ZipFile.Open(packFileName, ZipArchiveMode.Read))
        {
            foreach (var entry in archive.Entries)
            {
                var fileName = entry.FullName;
                // Separators are changed to the current platform's, so archives written with
                // either '/' or '\' extract into subfolders.
                if (OperatingSystem.IsWindows())
                {
                    fileName = fileName.Replace('/', '\\');
                }
                else
                {
                    fileName = fileName.Replace('\\', '/');
                }
                var fileTo = PathCombine.Combine(directory, fileName);
                // Entries and link targets stay inside the folder that the pack unpacks to.
                if (!IsInside(directory, fileTo))
                {
                    throw new IOException("Entry outside the folder: " + entry.FullName);
                }
                
                if (entry.Length == 0)
                {
                    if (fileName.EndsWith('/') || fileName.EndsWith('\\'))
                    {
                        Directory.CreateDirectory(fileTo);
                        continue;
                    }
                }
                
                Directory.CreateDirectory(Path.GetDirectoryName(fileTo));

                using (var stream = entry.Open())
                {
                    // Zip external attributes keep Unix mode bits in their upper 16 bits; for a
                    // link entry, the stored content is the target path text.
                    if (((entry.ExternalAttributes >> 16) & 0xA000) == 0xA000)
                    {
                        var target = new StreamReader(stream).ReadToEnd();
                        if (OperatingSystem.IsWindows())
                        {
                            target = target.Replace('/', '\\');
                        }
                        // A relative target is resolved against the link's own folder before the
                        // check.
                        if (!IsInside(directory, Path.GetFullPath(target, Path.GetDirectoryName(fileTo)!)))
                        {
                            throw new IOException("Link outside the folder: " + entry.FullName);
                        }
                        if (File.Exists(fileTo))
                        {
                            File.Delete(fileTo);
                        }
                        symlinks.Add(new Symlink(fileTo, target));
                        continue;
                    }
                    using (FileStream fileStream = new FileStream(fileTo, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        stream.CopyTo(fileStream);
                    }
                }
                
            }
        }
        // Links are made only after the archive is closed and every file is written; a link that
        // fails is reported on the console and the rest still get created.
        foreach (var entry in symlinks)
        {
            try
            {   
                File.CreateSymbolicLink(entry.Path , entry.PathToTarget);
            }
            catch (Exception e)
            {
                Console.WriteLine("Error: " + e.Message);
            }
        }
    }

    private static bool IsInside(string directory, string path)
    {
        // Appending the separator stops a sibling such as '/tmp/app2' from passing as inside
        // '/tmp/app'; the folder itself does not count as inside.
        return Path.GetFullPath(path).StartsWith(Path.GetFullPath(directory) + Path.DirectorySeparatorChar);
    }
}
