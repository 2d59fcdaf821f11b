namespace Ralnomex;

public static class CopyDirectory
{
            /// <summary>
            /// Copies the files of sourceDir into destinationDir and overwrites existing ones.
            /// Subfolders are copied only when recursive is true. A missing source throws
            /// DirectoryNotFoundException.
            /// </summary>
            public static void Copy(string sourceDir, string destinationDir, bool recursive)
            {
                // Get information about the source directory
                var dir = new DirectoryInfo(sourceDir);

                // Check if the source directory exists
                if (!dir.Exists)
                    throw new DirectoryNotFoundException("Source directory not found: " + dir.FullName);

                // Cache directories before we start copying
                var dirs = dir.GetDirectories();

                // Create the destination directory
                if (!Directory.Exists(destinationDir))
                {
                    Directory.CreateDirectory(destinationDir);
                }

                // Get the files in the source directory and copy to the destination directory
                foreach (var file in dir.GetFiles())
                {
                    var targetFilePath = PathCombine.Combine(destinationDir, file.Name);
                    file.CopyTo(targetFilePath, true);
                }

                // If recursive and copying subdirectories, recursively call this method
                if (!recursive)
                {
                    return;
                }

                // This walks the listing taken before the destination was created, so a
                // destination created inside the source is not copied into itself.
                foreach (var subDir in dirs)
                {
                    var newDestinationDir = PathCombine.Combine(destinationDir, subDir.Name);
                    Copy(subDir.FullName, newDestinationDir, true);
                }
            }
        
}
