/*
 * Describes one file, directory or symbolic link for syncing, built from a bare path, a SyncItem,
 * a local FileSystemInfo, an SFTP listing entry or another instance. Only directories carry
 * Childs, so a tree of these instances sums byte totals recursively: FileLength counts regular
 * files, and ProcessedLength counts only those whose IsProcessed flag is set.
 */
using System.IO;
using System.Linq;
using Renci.SshNet.Sftp;

namespace Ralnomex;

public class FileSyncInfo
{
    public FileSyncInfo()
    {
    }

    /// <summary>
    /// This is the only constructor that creates a Childs list; it marks the item as a directory
    /// and uses the path as both Name and FullName.
    /// </summary>
    public FileSyncInfo(string path, bool isProcessed = false)
    {
        IsProcessed = isProcessed;
        IsDirectory = true;
        Name = path;
        FullName = path;
        Childs = new List<FileSyncInfo>();
    }

    public FileSyncInfo(SyncItem syncItem, bool isProcessed = false)
    {
        IsProcessed = isProcessed;
        IsDirectory = false;
        var fileInfo = new FileInfo(syncItem.FullPath);
        // A non-empty LinkTarget marks a symbolic link, whose Length stays 0 so it adds nothing to
        // the totals.
        if (string.IsNullOrEmpty(fileInfo.LinkTarget))
        {
            IsRegularFile = true;
            Length = fileInfo.Length;
        }
        else
        {
            IsSymbolicLink = true;
        }

        LastWriteTime = fileInfo.LastWriteTime;
        FullName = fileInfo.FullName;
        Name = fileInfo.Name;
    }

    public bool IsSymbolicLink { get; set; }

    public bool IsDirectory { get; set; }

    public bool IsRegularFile { get; set; }

    public long Length { get; set; }

    public DateTime LastWriteTime { get; set; }

    public string FullName { get; set; }

    public string Name { get; set; }

    public List<FileSyncInfo> Childs { get; set; }
    internal bool IsProcessed { get; set; }


    /// <summary>
    /// Childs is not copied, so a copied directory has a null child list and a FileLength of 0.
    /// </summary>
    public FileSyncInfo(FileSyncInfo fileSyncInfo, bool isProcessed = false)
    {
        IsProcessed = isProcessed;
        IsSymbolicLink = fileSyncInfo.IsSymbolicLink;
        IsDirectory = fileSyncInfo.IsDirectory;
        IsRegularFile = fileSyncInfo.IsRegularFile;
        Length = fileSyncInfo.Length;
        LastWriteTime = fileSyncInfo.LastWriteTime;
        FullName = fileSyncInfo.FullName;
        Name = fileSyncInfo.Name;
    }

    public FileSyncInfo(FileSystemInfo info, bool isProcessed = false)
    {
        IsProcessed = isProcessed;
        if (info is FileInfo fileInfo)
        {
            if (string.IsNullOrEmpty(fileInfo.LinkTarget))
            {
                IsRegularFile = true;
                Length = fileInfo.Length;
            }
            else
            {
                IsSymbolicLink = true;
            }
        }

        IsDirectory = info is DirectoryInfo;
        LastWriteTime = info.LastWriteTime;
        FullName = info.FullName;
        Name = info.Name;
    }

    public long FileLength => IsSymbolicLink
        ? 0
        : IsDirectory
            ? Childs?.Sum(item => item.FileLength) ?? 0
            : IsRegularFile? Length : 0;

    /// <summary>
    /// Example: a directory holding a processed 10-byte file, an unprocessed 5-byte file and a link
    /// has FileLength 15 and ProcessedLength 10; a null Childs sums to 0.
    /// </summary>
    public long ProcessedLength => IsSymbolicLink
        ? 0
        : IsDirectory
            ? Childs?.Sum(item => item.ProcessedLength) ?? 0
            : IsRegularFile? IsProcessed ? Length : 0 : 0;

    public FileSyncInfo(ISftpFile sftpFile, bool isProcessed = false)
    {
        IsProcessed = isProcessed;
        IsSymbolicLink = sftpFile.IsSymbolicLink;
        IsDirectory = sftpFile.IsDirectory;
        IsRegularFile = sftpFile.IsRegularFile;
        Length = sftpFile.Length;
        LastWriteTime = sftpFile.LastWriteTime;
        FullName = sftpFile.FullName;
        Name = sftpFile.Name;
    }
}
