using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Serialization;

namespace RCC;

public class RCCResourceLibrary
{
    public enum Format
    {
        Binary,
        C_Code,
        Pass1,
        Pass2
    }

    private const string QT_VERSION_STR = "5.6.3";
    internal const bool CONSTANT_USENAMESPACE = true;
    internal const int CONSTANT_COMPRESSLEVEL_DEFAULT = -1;
    internal const int CONSTANT_COMPRESSTHRESHOLD_DEFAULT = 70;

    private enum RCCXmlTag
    {
        RccTag,
        ResourceTag,
        FileTag
    }

    private const string TAG_RCC = "RCC";
    private const string TAG_RESOURCE = "qresource";
    private const string TAG_FILE = "file";

    private const string ATTRIBUTE_LANG = "lang";
    private const string ATTRIBUTE_PREFIX = "prefix";
    private const string ATTRIBUTE_ALIAS = "alias";
    private const string ATTRIBUTE_THRESHOLD = "threshold";
    private const string ATTRIBUTE_COMPRESS = "compress";

    private List<byte> m_out = [];
    internal Format m_format;
    private long m_dataOffset;
    private List<string> m_fileNames = [];
    private RCCFileInfo? m_root;
    private Stream? m_outDevice;
    private StreamWriter? m_errorDevice;
    private List<string> m_failedResources = [];
    private string m_initName = string.Empty;
    private string m_outputName = string.Empty;
    private string m_resourceRoot = string.Empty;
    private bool m_verbose;
    private bool m_useNameSpace = CONSTANT_USENAMESPACE;
    private int m_compressLevel = CONSTANT_COMPRESSLEVEL_DEFAULT;
    private int m_compressThreshold = CONSTANT_COMPRESSTHRESHOLD_DEFAULT;
    private int m_namesOffset = 0;
    private int m_treeOffset = 0;

    public List<string> InputFiles { get => m_fileNames; set => m_fileNames = value; }
    public Format LibraryFormat { get => m_format; set => m_format = value; }
    public bool Verbose { get => m_verbose; set => m_verbose = value; }
    public string InitName { get => m_initName; set => m_initName = value; }
    public string OutputName { get => m_outputName; set => m_outputName = value; }
    public int CompressLevel { get => m_compressLevel; set => m_compressLevel = value; }
    public int CompressThreshold { get => m_compressThreshold; set => m_compressThreshold = value; }
    public string ResourceRoot { get => m_resourceRoot; set => m_resourceRoot = value; }
    public bool UseNameSpace { get => m_useNameSpace; set => m_useNameSpace = value; }
    public List<string> FailedResources => m_failedResources;
    public ILoader? Loader { get; set; }
    internal Action<string>? LogMessage { get; set; }

    public void Reset()
    {
        m_out.Clear();
        m_root = null;
        m_errorDevice = null;
        m_failedResources.Clear();
    }

    public bool ReadFiles(bool ignoreErrors, StreamWriter? errorDevice = null)
    {
        // Reset clears all state, so resources and failures from earlier runs are discarded,
        // although the input list and settings are kept.
        Reset();
        m_errorDevice = errorDevice;

        if (m_verbose)
        {
            Log($"Processing {m_fileNames.Count} files [{ignoreErrors}]\n");
        }

        foreach (string filename in m_fileNames)
        {
            string fn = filename;
            Stream file;
            string currentPath;

            // "-" reads the resource file from standard input and is shown as "(stdin)".
            if (fn == "-")
            {
                fn = "(stdin)";
                currentPath = Directory.GetCurrentDirectory();
                try
                {
                    file = Console.OpenStandardInput();
                }
                catch (Exception ex)
                {
                    Log($"Unable to open {fn} for reading: {ex.Message}\n");
                    return false;
                }
            }
            else
            {
                currentPath = new FileInfo(fn).DirectoryName!;
                try
                {
                    file = new FileStream(fn, FileMode.Open, FileAccess.Read);
                }
                catch (Exception ex)
                {
                    Log($"Unable to open {fn} for reading: {ex.Message}\n");
                    return false;
                }
            }

            if (m_verbose)
            {
                Log("Interpreting " + fn + "\n");
            }

            using (file)
            {
                if (!InterpretResourceFile(file, fn, currentPath, ignoreErrors, errorDevice))
                {
                    return false;
                }
            }
        }
        return true;
    }

    /// <summary>
    /// Each message goes to the error writer if one is set, to the console, and to the optional
    /// callback.
    /// </summary>
    private void Log(string str)
    {
        m_errorDevice?.Write(str);
        Console.Write(str);

        LogMessage?.Invoke(str);
    }

    public bool InterpretResourceFile(Stream stream, string fname, string currentPath,
                                      bool ignoreErrors, StreamWriter? errorDevice = null)
    {
        if (errorDevice != null)
        {
            m_errorDevice = errorDevice;
        }

        string slash = "/";
        // The prefix is joined to relative entries by plain concatenation, so it needs a trailing
        // slash.
        if (currentPath.Length > 0 && !currentPath.EndsWith(slash))
        {
            currentPath += slash;
        }

        Stack<RCCXmlTag> tokens = [];
        string? currentPrefix = null;
        QLocale.Language language = QLocale.Language.C;
        QLocale.Country country = QLocale.Country.AnyCountry;
        string? alias = null;
        int compressLevel = m_compressLevel;
        int compressThreshold = m_compressThreshold;

        try
        {
            // Resource files often start with <!DOCTYPE RCC>; the declaration is skipped.
            using XmlReader xml = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore });
            while (xml.Read())
            {
                switch (xml.NodeType)
                {
                    case XmlNodeType.Element:
                        if (xml.Name == TAG_RCC)
                        {
                            // RCC must be the outermost element. A second RCC element anywhere
                            // inside it is rejected.
                            if (tokens.Count > 0)
                            {
                                throw new Exception("expected <RCC> tag");
                            }
                            tokens.Push(RCCXmlTag.RccTag);
                        }
                        else if (xml.Name == TAG_RESOURCE)
                        {
                            // Stack.First() returns the most recently pushed tag, so this checks
                            // the immediate parent element.
                            if (tokens.Count == 0 || tokens.First() != RCCXmlTag.RccTag)
                            {
                                throw new Exception("unexpected <RCC> tag");
                            }
                            tokens.Push(RCCXmlTag.ResourceTag);

                            // Each resource element starts from the neutral locale, since no lang
                            // attribute is read.
                            language = QLocale.Language.C;
                            country = QLocale.Country.AnyCountry;

                            // A missing or empty prefix becomes "/", as in Qt.
                            currentPrefix = xml.GetAttribute(ATTRIBUTE_PREFIX) ?? "";
                            if (!currentPrefix!.StartsWith(slash))
                            {
                                currentPrefix = slash + currentPrefix;
                            }

                            if (!currentPrefix!.EndsWith(slash))
                            {
                                currentPrefix += slash;
                            }
                        }
                        else if (xml.Name == TAG_FILE)
                        {
                            if (tokens.Count == 0 || tokens.First() != RCCXmlTag.ResourceTag)
                            {
                                throw new Exception("unexpected <qresource> tag");
                            }
                            tokens.Push(RCCXmlTag.FileTag);

                            alias = xml.GetAttribute(ATTRIBUTE_ALIAS);
                            // Compression settings start again from the library defaults for each
                            // file element, so attributes from one file never carry over to the
                            // next.
                            compressLevel = m_compressLevel;
                            compressThreshold = m_compressThreshold;

                            // Convert.ToInt32 throws on a value that is not numeric. That
                            // exception ends parsing of the whole file through the outer catch.
                            string compress = xml.GetAttribute(ATTRIBUTE_COMPRESS)!;
                            if (!string.IsNullOrEmpty(compress))
                            {
                                compressLevel = Convert.ToInt32(compress);
                            }

                            string threshold = xml.GetAttribute(ATTRIBUTE_THRESHOLD)!;
                            if (!string.IsNullOrEmpty(threshold))
                            {
                                compressThreshold = Convert.ToInt32(threshold);
                            }

                            // A global compression level of -2 forces level 0 for every file,
                            // overriding any per-file compress attribute.
                            if (m_compressLevel == -2)
                            {
                                compressLevel = 0;
                            }
                        }
                        else
                        {
                            throw new Exception("unexpected tag: " + xml.Name);
                        }
                        break;
                    case XmlNodeType.EndElement:
                        if (xml.Name == TAG_RCC)
                        {
                            if (tokens.Count > 0 && tokens.First() == RCCXmlTag.RccTag)
                            {
                                tokens.Pop();
                            }
                            else
                            {
                                throw new Exception("unexpected closing tag");
                            }
                        }
                        else if (xml.Name == TAG_RESOURCE)
                        {
                            if (tokens.Count > 0 && tokens.First() == RCCXmlTag.ResourceTag)
                            {
                                tokens.Pop();
                            }
                            else
                            {
                                throw new Exception("unexpected closing tag");
                            }
                        }
                        else if (xml.Name == TAG_FILE)
                        {
                            if (tokens.Count > 0 && tokens.First() == RCCXmlTag.FileTag)
                            {
                                tokens.Pop();
                            }
                            else
                            {
                                throw new Exception("unexpected closing tag");
                            }
                        }
                        break;
                    case XmlNodeType.Text:
                        {
                            string text = xml.Value!;
                            if (tokens.Count == 0 || tokens.First() != RCCXmlTag.FileTag)
                            {
                                throw new Exception("unexpected text");
                            }
                            if (string.IsNullOrEmpty(text))
                            {
                                Log("RCC: Warning: Null node in XML of '" + fname + "'\n");
                            }

                            string fileName;
                            if (!string.IsNullOrEmpty(alias))
                            {
                                fileName = alias!;
                            }
                            else
                            {
                                fileName = text;
                            }
                            // Leading "../" segments are stripped, so a relative source path
                            // cannot climb above the prefix in the resource tree. For example,
                            // "../../img/a.png" becomes "img/a.png".
                            while (fileName.StartsWith("../"))
                            {
                                fileName = fileName.Remove(0, 3);
                            }
                            fileName = m_resourceRoot + currentPrefix! + fileName;

                            // The disk location is always taken from the element text, even when
                            // an alias gives the resource name.
                            string absFileName = text;
                            if (!Path.IsPathRooted(absFileName))
                            {
                                absFileName = currentPath! + absFileName;
                            }

                            if (!File.Exists(absFileName) && !Directory.Exists  (absFileName))
                            {
                                m_failedResources.Add(absFileName);

                                Log($"RCC: Error in '{fname}': Cannot find file '{text}'\n");
                                if (ignoreErrors)
                                {
                                    // With ignoreErrors set, the missing entry is skipped and
                                    // parsing continues.
                                    break;
                                }
                                else
                                {
                                    return false;
                                }
                            }
                            else if (File.Exists(absFileName))
                            {
                                FileInfo file = new(absFileName);
                                List<RCCFileInfo> infos = GetRCCFileInfos(file, language, country, compressLevel, compressThreshold);
                                if (infos.Count == 0)
                                {
                                    m_failedResources.Add(absFileName);
                                }

                                foreach (RCCFileInfo info in infos)
                                {
                                    // The file itself is named by the alias or the text; further
                                    // entries that a loader made from it keep their own names.
                                    if (info.m_fullName == file.FullName)
                                    {
                                        info.m_name = Path.GetFileName(fileName);
                                    }
                                    AddFile(fileName, info);
                                }
                                break;
                            }
                            else if (Directory.Exists(absFileName))
                            {
                                if (!fileName.EndsWith(slash))
                                {
                                    fileName += slash;
                                }

                                // Files of the whole tree are added under their relative paths;
                                // only an empty subfolder becomes a directory node of its own.
                                foreach (string entry in Directory.GetFiles(absFileName, "*", SearchOption.AllDirectories))
                                {
                                    FileInfo file = new(entry);
                                    string folder = fileName + Path.GetDirectoryName(Path.GetRelativePath(absFileName, entry))!.Replace('\\', '/');
                                    List<RCCFileInfo> infos = GetRCCFileInfos(file, language, country, compressLevel, compressThreshold);

                                    if (infos.Count == 0)
                                    {
                                        // The directory path is recorded, not the individual file
                                        // that produced no entries.
                                        m_failedResources.Add(absFileName);
                                    }
                                    foreach (RCCFileInfo info in infos)
                                    {
                                        AddFile(folder + slash + info.m_name, info);
                                    }
                                }
                                foreach (string entry in Directory.GetDirectories(absFileName, "*", SearchOption.AllDirectories))
                                {
                                    if (Directory.EnumerateFileSystemEntries(entry).Any())
                                    {
                                        continue;
                                    }
                                    DirectoryInfo dir = new(entry);
                                    RCCFileInfo info = new(dir.Name, dir.FullName, language, country, RCCFileInfo.Flags.Directory,
                                                            compressLevel, compressThreshold);
                                    AddFile(fileName + Path.GetRelativePath(absFileName, entry).Replace('\\', '/'), info);
                                }
                            }
                            break;
                        }
                }
            }
        }
        catch (Exception ex)
        {
            // With ignoreErrors set, any parse failure is swallowed without logging, and resources
            // added before the failure are kept.
            if (ignoreErrors)
            {
                return true;
            }
            else
            {
                Log("RCC Parse Error: '" + ex.Message + "'");
                return false;
            }
        }

        // A strict binary build still needs a root node, so the header, names and tree are written
        // for an empty bundle.
        if (m_root == null)
        {
            Log("RCC: Warning: No resources in '" + fname + "'.\n");
            if (!ignoreErrors && m_format == Format.Binary)
            {
                m_root = new("", null, QLocale.Language.C, QLocale.Country.AnyCountry,
                                RCCFileInfo.Flags.Directory, CONSTANT_COMPRESSLEVEL_DEFAULT, CONSTANT_COMPRESSTHRESHOLD_DEFAULT);
            }
        }
        return true;
    }

    private List<RCCFileInfo> GetRCCFileInfos(FileInfo fileInfo, QLocale.Language language, QLocale.Country country,
                                            int compressLevel, int compressThreshold)
    {
        List<RCCFileInfo> infos = [];

        // Sizes are stored in 32 bits. A larger file produces no entries, and the caller then
        // records it as failed.
        if (fileInfo.Length > uint.MaxValue)
        {
            Log("File too big: " + fileInfo.FullName + "\n");
            return infos;
        }

        Dictionary<string, byte[]> files;
        // A loader may turn one file into several named entries. Without one, the file's bytes are
        // used as they are, under its own full path.
        if (Loader == null)
        {
            files = [];
            files.Add(fileInfo.FullName, File.ReadAllBytes(fileInfo.FullName));
        }
        else
        {
            files = Loader.Load(fileInfo.FullName);
        }

        infos.AddRange(files.Select(item => new RCCFileInfo(Path.GetFileName(item.Key), item.Key,
                                            language, country,
                                           RCCFileInfo.Flags.NoFlags,
                                           compressLevel,
                                           compressThreshold,
                                            item.Value)));

        return infos;
    }

    private void AddFile(string alias, RCCFileInfo file)
    {
        if (m_root == null)
        {
            m_root = new("", null, QLocale.Language.C, QLocale.Country.AnyCountry,
                            RCCFileInfo.Flags.Directory, CONSTANT_COMPRESSLEVEL_DEFAULT, CONSTANT_COMPRESSTHRESHOLD_DEFAULT);
        }

        RCCFileInfo parent = m_root;

        string[] nodes = alias.Split('/');
        // The first segment is skipped because it is the empty string before the leading slash,
        // and the last segment is the leaf name. Empty middle segments such as those from "//" are
        // ignored. For example, "/a//b/c.png" creates directories a and b and then adds the leaf
        // c.png.
        for (int i = 1; i < nodes.Length - 1; ++i)
        {
            string nodeName = nodes[i];
            if (string.IsNullOrEmpty(nodeName))
            {
                continue;
            }

            // Lookup by name takes the first existing node with that name. A directory is only
            // created when none exists.
            RCCFileInfo? existing = parent.m_children.Get(nodeName).FirstOrDefault();
            if (existing == null)
            {
                RCCFileInfo s = new(nodeName, null,
                                    QLocale.Language.C,
                                    QLocale.Country.AnyCountry,
                                    RCCFileInfo.Flags.Directory,
                                    CONSTANT_COMPRESSLEVEL_DEFAULT,
                                    CONSTANT_COMPRESSTHRESHOLD_DEFAULT);
                s.m_parent = parent;
                parent.m_children.Add(nodeName, s);
                parent = s;
            }
            else
            {
                parent = existing;
            }
        }

        string baseName = nodes.Last();

        file.m_parent = parent;
        var items = parent.m_children.Get(baseName);
        // The same leaf name may exist more than once with different locales. An exact locale
        // match is only warned about, once per input file, and the file is still added.
        foreach (var item in items)
        {
            if (item.m_language == file.m_language && item.m_country == file.m_country)
            {
                foreach (string resource in m_fileNames)
                {
                    Log(resource + ": Warning: potential duplicate alias detected: '" + baseName + "'\n");
                }
            }
        }
        parent.m_children.Add(baseName, file);
    }

    /// <summary>
    /// Collects the full disk path of every leaf. The order follows a stack walk and is not the
    /// tree order.
    /// </summary>
    private List<string> DataFiles()
    {
        List<string> dataFiles = [];
        if (m_root == null)
        {
            return dataFiles;
        }

        Stack<RCCFileInfo> pending = [];
        pending.Push(m_root);

        while (pending.Count > 0)
        {
            RCCFileInfo next = pending.Pop();
            foreach (KeyValuePair<string, RCCFileInfo> pair in next.m_children)
            {
                RCCFileInfo child = pair.Value;
                if (child.m_flags.HasFlag(RCCFileInfo.Flags.Directory))
                {
                    pending.Push(child);
                }
                else
                {
                    dataFiles.Add(child.m_fullName!);
                }
            }
        }
        return dataFiles;
    }

    /// <summary>
    /// Creates a mapping from Qt resource path to system file path.
    /// This is used to determine which file to open
    /// if the resource system is not used for file access.
    /// </summary>
    private static void ResourceDataFileMapRecursion(RCCFileInfo root, string path, Dictionary<string, string> m)
    {
        char slash = '/';
        foreach (KeyValuePair<string, RCCFileInfo> pair in root.m_children)
        {
            RCCFileInfo child = pair.Value;
            string newPath = path + slash + child.m_name;
            if (child.m_flags.HasFlag(RCCFileInfo.Flags.Directory))
            {
                ResourceDataFileMapRecursion(child, newPath, m);
            }
            else
            {
                m.Add(newPath, child.m_fullName!);
            }
        }
    }

    /// <summary>
    /// Keys start with ":" followed by the slash-joined tree path. Duplicate resource paths make
    /// Dictionary.Add throw.
    /// </summary>
    private Dictionary<string, string> ResourceDataFileMap()
    {
        Dictionary<string, string> map = [];

        if (m_root != null)
        {
            ResourceDataFileMapRecursion(m_root, ":", map);
        }

        return map;
    }

    public bool Output(Stream outDevice, Stream? tempDevice = null, StreamWriter? errorDevice = null)
    {
        m_errorDevice = errorDevice;

        // The second pass copies the first-pass C output and swaps the placeholder array contents
        // for the real file data. Everything is written straight to the output device, and the
        // code path below is never reached.
        if (m_format == Format.Pass2)
        {
            /* scan the temporary file and copy bytes to new output device.
		   except for when the DATA marker is found, in which case to insert
		   the file data */

            char[] DATA_MARKER = ['Q', 'R', 'C', '_', 'D', 'A', 'T', 'A'];
            bool gotData = false;

            // Exit happens only at end of stream. It succeeds only if at least one marker was
            // replaced.
            while (true)
            {
                char ch;
                int i = 0;
                while (i < DATA_MARKER.Length)
                {
                    int read = tempDevice!.ReadByte();
                    if (read < 0)
                    {
                        if (gotData)
                        {
                            return true;
                        }
                        else
                        {
                            Log("No data signature found\n");
                            return false;
                        }
                    }
                    ch = (char)read;

                    if (ch == DATA_MARKER[i])
                    {
                        /* could be the marker - continue searching */
                        ++i;
                    }
                    else
                    {
                        /* not the marker - make temp file copy */
                        for (int j = 0; j < i; ++j)
                        {
                            outDevice.WriteByte((byte)DATA_MARKER[j]);
                        }

                        outDevice.WriteByte((byte)ch);
                        i = 0;
                    }
                }

                /* the marker has been reached - format/write datafile here */
                m_outDevice = outDevice;
                long dataStart = outDevice.Position;
                WriteDataBlobs();
                long len = outDevice.Position - dataStart;
                // Skip the placeholder in the temporary file. The marker is already consumed, so
                // move ahead by the written data length minus the marker length, which is where
                // the rest of the placeholder array ends. For example, with 100 bytes of data, the
                // read position advances by 92.
                _ = tempDevice.Seek(tempDevice.Position + (len - DATA_MARKER.Length), SeekOrigin.Begin);

                gotData = true;
            }
        }

        if (m_verbose)
        {
            Log("Outputting code\n");
        }

        /* main() */
        if (!WriteHeader())
        {
            Log("Could not write header\n");
            return false;
        }

        // Without a root only the header and the initializer are written, and the registration
        // calls are left out of the generated code.
        if (m_root != null)
        {
            if (!WriteDataBlobs())
            {
                Log("Could not write data blobs.\n");
                return false;
            }
            if (!WriteDataNames())
            {
                Log("Could not write file names\n");
                return false;
            }
            if (!WriteDataStructure())
            {
                Log("Could not write data tree\n");
                return false;
            }
        }

        if (!WriteInitializer())
        {
            Log("Could not write footer\n");
            return false;
        }

        // Nothing reaches the output device until every section has been built in memory. Any
        // earlier failure leaves it untouched.
        outDevice.Write(m_out.ToArray(), 0, m_out.Count);
        return true;
    }

    private bool WriteHeader()
    {
        if (m_format == Format.C_Code || m_format == Format.Pass1)
        {
            WriteString("/****************************************************************************\n");
            WriteString("** Resource object code\n");
            WriteString("**\n");
            WriteString("** Created by: The Resource Compiler for Qt version ");
            WriteString(QT_VERSION_STR);
            WriteString("\n**\n");
            WriteString("** WARNING! All changes made in this file will be lost!\n");
            WriteString("*****************************************************************************/\n\n");
        }
        else if (m_format == Format.Binary)
        {
            /* magic number */
            WriteString("qres");
            /* version */
            WriteNumber4(0); // in qt 5 version is here
            /* tree */
            WriteNumber4(0); // root will be 0
            /* data */
            WriteNumber4(0);
            /* names */
            WriteNumber4(0);
        }

        return true;
    }

    private bool WriteDataBlobs()
    {
        if (m_format == Format.C_Code)
        {
            WriteString("static const unsigned char qt_resource_data[] = {\n");
        }
        else if (m_format == Format.Binary)
        {
            /* Data offset is at the beginning of the file */
            m_dataOffset = m_out.Count;
        }

        if (m_root == null)
        {
            return false;
        }

        Stack<RCCFileInfo> pending = [];
        pending.Push(m_root);
        long offset = 0;
        while (pending.Count > 0)
        {
            RCCFileInfo next = pending.Pop();
            foreach (KeyValuePair<string, RCCFileInfo> pair in next.m_children)
            {
                RCCFileInfo child = pair.Value;

                if (child.m_flags.HasFlag(RCCFileInfo.Flags.Directory))
                {
                    pending.Push(child);
                }
                else
                {
                    try
                    {
                        offset = child.WriteDataBlob(this, offset);
                    }
                    catch (Exception e)
                    {
                        Log(e.Message);
                        return false;
                    }
                }
            }
        }
        if (m_format == Format.C_Code)
        {
            WriteString("\n};\n\n");
        }
        else if (m_format == Format.Pass1)
        {
            // The placeholder array must be able to hold the eight marker characters, so its
            // declared size is never less than 8, even when there is no data.
            if (offset < 8)
            {
                /* pass2 will read the data - if there is none it will free a bad ptr */
                offset = 8;
            }

            // In the first pass only the size of the data is known. The array holds just the
            // marker, which the second pass locates and replaces.
            WriteString("\nstatic const unsigned char qt_resource_data[");
            WriteString(Convert.ToString(offset));
            WriteString("] = { 'Q', 'R', 'C', '_', 'D', 'A', 'T', 'A' };\n\n");
        }

        return true;
    }

    private bool WriteDataNames()
    {
        if (m_format == Format.C_Code || m_format == Format.Pass1)
        {
            WriteString("static const unsigned char qt_resource_name[] = {\n");
        }
        else if (m_format == Format.Binary)
        {
            m_namesOffset = m_out.Count;
        }

        Dictionary<string, long> writtenNames = [];
        Stack<RCCFileInfo> pending = [];

        if (m_root == null)
        {
            return false;
        }

        pending.Push(m_root);

        long offset = 0;
        while (pending.Count > 0)
        {
            // Unlike the tree writer, a directory is pushed before its own name is written, and
            // the name is still written.
            RCCFileInfo next = pending.Pop();
            foreach (KeyValuePair<string, RCCFileInfo> pair in next.m_children)
            {
                RCCFileInfo child = pair.Value;
                if (child.m_flags.HasFlag(RCCFileInfo.Flags.Directory))
                {
                    pending.Push(child);
                }

                // Identical names are written once. Later children reuse the first offset, and the
                // offset counter only advances for new names.
                if (writtenNames.ContainsKey(child.m_name!))
                {
                    child.m_nameOffset = writtenNames[child.m_name!];
                }
                else
                {
                    writtenNames.Add(child.m_name!, offset);
                    offset = child.WriteDataName(this, offset);
                }
            }
        }

        if (m_format == Format.C_Code || m_format == Format.Pass1)
        {
            WriteString("\n};\n\n");
        }

        return true;
    }

    private bool WriteDataStructure()
    {
        if (m_format == Format.C_Code || m_format == Format.Pass1)
        {
            WriteString("static const unsigned char qt_resource_struct[] = {\n");
        }
        else if (m_format == Format.Binary)
        {
            m_treeOffset = m_out.Count;
        }

        Stack<RCCFileInfo> pending = [];
        if (m_root == null)
        {
            return false;
        }

        pending.Push(m_root);
        // Entry 0 belongs to the root itself, which is written before the loop, so the numbering
        // of children starts at 1.
        int offset = 1; // qt 5 uses 0 to remark a null object
        while (pending.Count > 0)
        {
            RCCFileInfo next = pending.Pop();
            // A node's children occupy a contiguous run of entries starting at this index. The
            // counter advances once per child, so the root's children begin at 1.
            next.m_childOffset = offset;
            List<RCCFileInfo> children = next.m_children.Values;
            // Children are ordered by name hash, and the second walk below sorts them the same
            // way, so the child offsets reserved here line up with the order in which entries are
            // written.
            children.Sort(new Comparison<RCCFileInfo>((left, right) => qt_hash(left.m_name!.ToCharArray()).CompareTo(qt_hash(right.m_name!.ToCharArray()))));
            foreach (RCCFileInfo child in children)
            {
                ++offset;
                if (child.m_flags.HasFlag(RCCFileInfo.Flags.Directory))
                {
                    pending.Push(child);
                }
            }
        }

        // Second walk, which writes the entries. It must pop nodes in the same order as the first
        // walk, otherwise the stored child offsets point at the wrong entries.
        pending.Push(m_root);
        m_root.WriteDataInfo(this);
        while (pending.Count > 0)
        {
            RCCFileInfo next = pending.Pop();
            List<RCCFileInfo> children = next.m_children.Values;
            children.Sort(new Comparison<RCCFileInfo>((left, right) => qt_hash(left.m_name!.ToCharArray()).CompareTo(qt_hash(right.m_name!.ToCharArray()))));
            foreach (RCCFileInfo child in children)
            {
                child.WriteDataInfo(this);
                if (child.m_flags.HasFlag(RCCFileInfo.Flags.Directory))
                {
                    pending.Push(child);
                }
            }
        }

        if (m_format == Format.C_Code || m_format == Format.Pass1)
        {
            WriteString("\n};\n\n");
        }

        return true;
    }


    private void WriteMangleNamespaceFunction(string name)
    {
        if (m_useNameSpace)
        {
            WriteString("QT_RCC_MANGLE_NAMESPACE(" + name + ")");
        }
        else
        {
            WriteString(name);
        }
    }

    private void WriteAddNamespaceFunction(string name)
    {
        if (m_useNameSpace)
        {
            WriteString("QT_RCC_PREPEND_NAMESPACE(" + name + ")");
        }
        else
        {
            WriteString(name);
        }
    }

    private bool WriteInitializer()
    {
        if (m_format == Format.C_Code || m_format == Format.Pass1)
        {
            // The init name is prefixed with an underscore and any character outside [A-Za-z0-9_]
            // becomes "_", so it forms a valid C identifier. For example, "my-res" becomes
            // "_my_res".
            string initName = m_initName;
            if (!string.IsNullOrEmpty(initName))
            {
                initName = "_" + initName;
                initName = Regex.Replace(initName, "[^a-zA-Z0-9_]", "_");
            }

            if (m_useNameSpace)
            {
                WriteString("#ifdef QT_NAMESPACE\n" +
                            "#  define QT_RCC_PREPEND_NAMESPACE(name) ::QT_NAMESPACE::name\n" +
                            "#  define QT_RCC_MANGLE_NAMESPACE0(x) x\n" +
                            "#  define QT_RCC_MANGLE_NAMESPACE1(a, b) a##_##b\n" +
                            "#  define QT_RCC_MANGLE_NAMESPACE2(a, b) QT_RCC_MANGLE_NAMESPACE1(a,b)\n" +
                            "#  define QT_RCC_MANGLE_NAMESPACE(name) QT_RCC_MANGLE_NAMESPACE2( \\\n" +
                            "        QT_RCC_MANGLE_NAMESPACE0(name), QT_RCC_MANGLE_NAMESPACE0(QT_NAMESPACE))\n" +
                            "#else\n" +
                            "#   define QT_RCC_PREPEND_NAMESPACE(name) name\n" +
                            "#   define QT_RCC_MANGLE_NAMESPACE(name) name\n" +
                            "#endif\n\n");

                WriteString("#ifdef QT_NAMESPACE\n" +
                            "namespace QT_NAMESPACE {\n" +
                            "#endif\n\n");
            }
            if (m_root != null)
            {
                WriteString("bool qRegisterResourceData\n" +
                            "    (int, const unsigned char *,\n" +
                            "    const unsigned char *, const unsigned char *);\n\n");

                WriteString("bool qUnregisterResourceData\n" +
                            "    (int, const unsigned char *,\n" +
                            "    const unsigned char *, const unsigned char *);\n\n");
            }

            if (m_useNameSpace)
            {
                WriteString("#ifdef QT_NAMESPACE\n}\n#endif\n\n");
            }
            // Init
            string initFuncName = "qInitResources";
            initFuncName += initName;
            WriteString("int ");
            WriteMangleNamespaceFunction(initFuncName);
            WriteString("();\n");
            WriteString("int ");
            WriteMangleNamespaceFunction(initFuncName);
            WriteString("()\n{\n");
            if (m_root != null)
            {
                WriteString("    ");
                WriteAddNamespaceFunction("qRegisterResourceData");
                WriteString("\n        (0x01, qt_resource_struct,\n" +
                            "         qt_resource_name, qt_resource_data);\n");
            }

            WriteString("    return 1;\n");
            WriteString("}\n\n");

            // Cleanup
            string cleanupFuncName = "qCleanupResources";
            cleanupFuncName += initName;
            WriteString("int ");
            WriteMangleNamespaceFunction(cleanupFuncName);
            WriteString("();\n");
            WriteString("int ");
            WriteMangleNamespaceFunction(cleanupFuncName);
            WriteString("()\n{\n");
            if (m_root != null)
            {
                WriteString("    ");
                WriteAddNamespaceFunction("qUnregisterResourceData");
                WriteString("\n        (0x01, qt_resource_struct,\n" +
                            "         qt_resource_name, qt_resource_data);\n");
            }

            WriteString("    return 1;\n");
            WriteString("}\n\n");

            WriteString("namespace {\n" +
                        "struct initializer {\n" +
                        "    initializer() { QT_RCC_MANGLE_NAMESPACE(" + initFuncName + ")(); }\n" +
                        "    ~initializer() { QT_RCC_MANGLE_NAMESPACE(" + cleanupFuncName + ")(); }\n" +
                        "} dummy;\n" +
                        "}\n");
        }
        else if (m_format == Format.Binary)
        {
            // Go back and patch the header fields reserved by WriteHeader, now that the tree, data
            // and names offsets are known. Each field is written big-endian. The version field is
            // set to 1 here, although the header initially wrote 0.
            int pos = 4; // past the magic
            /* version */
            m_out[pos++] = 0;
            m_out[pos++] = 0;
            m_out[pos++] = 0;
            m_out[pos++] = 1;
            /* tree */
            m_out[pos++] = (byte)((m_treeOffset >> 24) & 0xFF);
            m_out[pos++] = (byte)((m_treeOffset >> 16) & 0xFF);
            m_out[pos++] = (byte)((m_treeOffset >> 8) & 0xFF);
            m_out[pos++] = (byte)((m_treeOffset >> 0) & 0xFF);
            /* data */
            m_out[pos++] = (byte)((m_dataOffset >> 24) & 0xFF);
            m_out[pos++] = (byte)((m_dataOffset >> 16) & 0xFF);
            m_out[pos++] = (byte)((m_dataOffset >> 8) & 0xFF);
            m_out[pos++] = (byte)((m_dataOffset >> 0) & 0xFF);
            /* names */
            m_out[pos++] = (byte)((m_namesOffset >> 24) & 0xFF);
            m_out[pos++] = (byte)((m_namesOffset >> 16) & 0xFF);
            m_out[pos++] = (byte)((m_namesOffset >> 8) & 0xFF);
            m_out[pos++] = (byte)((m_namesOffset >> 0) & 0xFF);
        }

        return true;
    }

    internal void WriteNumber4(long number)
    {
        // The second pass writes straight to the output device, because the data blobs are placed
        // while the file is being copied rather than buffered in m_out.
        if (m_format == Format.Pass2)
        {
            m_outDevice!.WriteByte((byte)(number >> 24));
            m_outDevice.WriteByte((byte)(number >> 16));
            m_outDevice.WriteByte((byte)(number >> 8));
            m_outDevice.WriteByte((byte)(number));
        }
        else if (m_format == Format.Binary)
        {
            WriteChar((char)(number >> 24));
            WriteChar((char)(number >> 16));
            WriteChar((char)(number >> 8));
            WriteChar((char)(number));
        }
        else
        {
            // C output writes each of the four bytes as a hex literal.
            WriteHex((byte)(number >> 24));
            WriteHex((byte)(number >> 16));
            WriteHex((byte)(number >> 8));
            WriteHex((byte)(number));
        }
    }

    internal void WriteNumber2(int number)
    {
        if (m_format == Format.Binary)
        {
            WriteChar((char)(number >> 8));
            WriteChar((char)(number));
        }
        else
        {
            WriteHex((byte)(number >> 8));
            WriteHex((byte)(number));
        }
    }

    internal void WriteChar(char c)
    {
        m_out.Add((byte)c);
    }


    internal void WriteString(string s)
    {
        // Strings are encoded as ASCII, so any non-ASCII character comes out as '?'.
        m_out.AddRange(Encoding.ASCII.GetBytes(s));
    }

    internal void WriteByteArray(byte[] other)
    {
        if (m_format == Format.Pass2)
        {
            m_outDevice!.Write(other, 0, other.Length);
        }
        else
        {
            m_out.AddRange(other);
        }
    }

    internal void WriteHex(int value)
    {
        char[] hexstr = ['0', '1', '2', '3', '4', '5', '6', '7', '8', '9', 'a', 'b', 'c', 'd', 'e', 'f'];
        WriteChar('0');
        WriteChar('x');

        // Values below 16 produce a single digit, for example 0x5 rather than 0x05.
        if (value < 16)
        {
            WriteChar(hexstr[value]);
        }
        else
        {
            WriteChar(hexstr[value >> 4]);
            WriteChar(hexstr[value & 0x0f]);
        }
        WriteChar(',');
    }

    /// <summary>
    /// Hash over the UTF-16 code units of a name, shifting four bits per character and folding the
    /// top nibble back in so the result always stays within 28 bits. Children in the tree are
    /// ordered by this value, so any change to it reorders the written structure.
    /// </summary>
    internal static uint qt_hash(char[] p)
    {
        uint h = 0;
        int i = 0;
        int n = p.Length;

        while (n > 0)
        {
            h = (h << 4) + p[i];
            h ^= (((h) & 0xf0000000) >> 23);
            h &= 0x0fffffff;
            --n;
            ++i;
        }
        return h;
    }
}
