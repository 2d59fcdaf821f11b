using System.IO.Compression;

namespace RCC;

/// <summary>
/// A node of the resource tree: a directory, or a file with its data. It writes its own data
/// blob, name and tree entry in Qt's resource format version 1.
/// </summary>
public class RCCFileInfo
{
    [Flags]
    public enum Flags
    {
        NoFlags = 0,
        Compressed = 1,
        Directory = 2
    }

    /// <summary>
    /// Children by name. Several entries may share one name, for example under other locales.
    /// </summary>
    public class ChildCollection : IEnumerable<KeyValuePair<string, RCCFileInfo>>
    {
        private readonly List<KeyValuePair<string, RCCFileInfo>> m_items = [];

        public int Count => m_items.Count;

        public List<RCCFileInfo> Values => m_items.Select(item => item.Value).ToList();

        public void Add(string name, RCCFileInfo info)
        {
            m_items.Add(new KeyValuePair<string, RCCFileInfo>(name, info));
        }

        public IEnumerable<RCCFileInfo> Get(string name)
        {
            return m_items.Where(item => item.Key == name).Select(item => item.Value).ToList();
        }

        public IEnumerator<KeyValuePair<string, RCCFileInfo>> GetEnumerator() => m_items.GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    internal string? m_name;
    internal string? m_fullName;
    internal Flags m_flags;
    internal QLocale.Language m_language;
    internal QLocale.Country m_country;
    internal RCCFileInfo? m_parent;
    internal ChildCollection m_children = new();
    internal long m_nameOffset;
    internal long m_childOffset;
    internal long m_dataOffset;
    private readonly int m_compressLevel;
    private readonly int m_compressThreshold;
    private readonly byte[]? m_data;

    public RCCFileInfo(string name, string? fullName, QLocale.Language language, QLocale.Country country, Flags flags,
                       int compressLevel, int compressThreshold, byte[]? data = null)
    {
        m_name = name;
        m_fullName = fullName;
        m_language = language;
        m_country = country;
        m_flags = flags;
        m_compressLevel = compressLevel;
        m_compressThreshold = compressThreshold;
        m_data = data;
    }

    private static bool IsText(RCCResourceLibrary lib)
    {
        return lib.m_format == RCCResourceLibrary.Format.C_Code || lib.m_format == RCCResourceLibrary.Format.Pass1;
    }

    internal long WriteDataBlob(RCCResourceLibrary lib, long offset)
    {
        m_dataOffset = offset;
        byte[] data = m_data ?? File.ReadAllBytes(m_fullName!);

        // The compressed form is the uncompressed size followed by a zlib stream, as qCompress
        // makes it; it is kept only when it saves at least the threshold percentage.
        if (m_compressLevel != 0 && data.Length != 0)
        {
            using MemoryStream compressed = new();
            compressed.Write([(byte)(data.Length >> 24), (byte)(data.Length >> 16), (byte)(data.Length >> 8), (byte)data.Length]);
            CompressionLevel level = m_compressLevel >= 9 ? CompressionLevel.SmallestSize
                                   : m_compressLevel is > 0 and < 6 ? CompressionLevel.Fastest : CompressionLevel.Optimal;
            using (ZLibStream zlib = new(compressed, level, true))
            {
                zlib.Write(data);
            }

            int compressRatio = (int)(100.0 * (data.Length - compressed.Length) / data.Length);
            if (compressRatio >= m_compressThreshold)
            {
                data = compressed.ToArray();
                m_flags |= Flags.Compressed;
            }
        }

        bool text = IsText(lib);
        if (text)
        {
            lib.WriteString("  // " + m_fullName + "\n  ");
        }

        // Pass1 only reserves room for the data, which Pass2 writes into the compiled object.
        if (lib.m_format != RCCResourceLibrary.Format.Pass1)
        {
            lib.WriteNumber4(data.Length);
        }
        if (text)
        {
            lib.WriteString("\n  ");
        }
        offset += 4;

        if (lib.m_format == RCCResourceLibrary.Format.C_Code)
        {
            for (int i = 0; i < data.Length; ++i)
            {
                lib.WriteHex(data[i]);
                if (i % 16 == 15)
                {
                    lib.WriteString("\n  ");
                }
            }
        }
        else if (lib.m_format != RCCResourceLibrary.Format.Pass1)
        {
            lib.WriteByteArray(data);
        }
        offset += data.Length;

        if (text)
        {
            lib.WriteString("\n  ");
        }
        return offset;
    }

    internal long WriteDataName(RCCResourceLibrary lib, long offset)
    {
        m_nameOffset = offset;
        bool text = IsText(lib);
        string name = m_name ?? "";
        if (text)
        {
            lib.WriteString("  // " + name + "\n  ");
        }

        lib.WriteNumber2(name.Length);
        lib.WriteNumber4(RCCResourceLibrary.qt_hash(name.ToCharArray()));
        foreach (char c in name)
        {
            lib.WriteNumber2(c);
        }
        if (text)
        {
            lib.WriteString("\n");
        }
        return offset + 6 + name.Length * 2;
    }

    internal void WriteDataInfo(RCCResourceLibrary lib)
    {
        bool text = IsText(lib);
        if (text)
        {
            string resource = m_name ?? "";
            for (RCCFileInfo? p = m_parent; p != null; p = p.m_parent)
            {
                resource = p.m_name + "/" + resource;
            }
            lib.WriteString("  // :" + resource + "\n  ");
        }

        lib.WriteNumber4(m_nameOffset);
        lib.WriteNumber2((int)m_flags);
        if (m_flags.HasFlag(Flags.Directory))
        {
            lib.WriteNumber4(m_children.Count);
            lib.WriteNumber4(m_childOffset);
        }
        else
        {
            lib.WriteNumber2((int)m_country);
            lib.WriteNumber2((int)m_language);
            lib.WriteNumber4(m_dataOffset);
        }
        if (text)
        {
            lib.WriteChar('\n');
        }
    }
}
