/*
 * Builds a compressed binary resource package from a directory. It writes an in-memory .qrc
 * listing of every file under the directory and feeds it to RCC.RCCResourceLibrary with a
 * PreprocessLoader. The output bytes are then passed to Cryptography.Encrypt. Messages from the
 * loader go through this builder's LogMessage.
 */
using System;
using System.IO;

namespace Ralnomex
{
    internal class ResourceBuilder
    {
        private RCC.ILoader _loader;

        internal Action<String>? LogMessage { get; set; }

        private void Log(String text)
        {
            if (LogMessage != null)
            {
                LogMessage(text);
            }
        }

        internal ResourceBuilder(String? defines = null)
        {
            // The loader logs through Log, which reads LogMessage at call time, so a LogMessage
            // set after construction still receives messages.
            _loader = new PreprocessLoader(defines) { LogMessage = Log };
        }

        internal Byte[]? MakeCRCC(String dir, String fileName)
        {
            var data = MakeRCC(dir);
            RCC.RCCResourceLibrary library = new RCC.RCCResourceLibrary()
            {
                LibraryFormat = RCC.RCCResourceLibrary.Format.Binary,
                CompressThreshold = 0, // compress everything
                CompressLevel = 9,
                Loader = _loader,
                LogMessage = LogMessage
            };

            using (var strQRC = GenerateStreamFromString(data))
            {
                // The .qrc exists only in memory under the name dir/fileName.qrc. A failure to
                // interpret it or to write the output returns null.
                if (!library.InterpretResourceFile(strQRC, PathCombine.Combine(dir, fileName + ".qrc"), dir, false))
                {
                    return null;
                }

                using (MemoryStream outfile = new MemoryStream())
                {
                    if (!library.Output(outfile))
                    {
                        return null;
                    }

                    // Cryptography is created with the name fileName + ".crcc" and disposed after
                    // it encrypts the whole package.
                    using (var cryptography = new Cryptography(fileName + ".crcc"))
                    {
                        return cryptography.Encrypt(outfile.ToArray());
                    }

                }
            }
        }

        private static MemoryStream GenerateStreamFromString(String s)
        {
            MemoryStream stream = new MemoryStream();
            // The writer is not disposed, because that would close the stream. Flush pushes the
            // text out, and the position is reset so the stream can be read.
            StreamWriter writer = new StreamWriter(stream);
            writer.Write(s);
            writer.Flush();
            stream.Position = 0;
            return stream;
        }

        private static String MakeRCC(String path)
        {
            // The trailing separator lets Replace strip the prefix and leave relative paths: with
            // path C:\res, C:\res\qml\Main.qml becomes qml/Main.qml.
            path = path + Path.DirectorySeparatorChar;

            var files = Directory.GetFiles(path, "*.*", SearchOption.AllDirectories);
            List<String> lines = new List<string> { "<RCC>", "\t<qresource prefix=\"/\">" };
            for (var i = 0; i < files.Length; i++)
            {
                var file = files[i].Replace(path, "");
                file = file.Replace("\\", "/");
                // Files ending in .rcc, in any letter case, are left out of the listing.
                if (!file.ToLower().EndsWith(".rcc"))
                {
                    lines.Add("\t\t<file>" + file + "</file>");
                }
            }
            lines.Add("\t</qresource>");
            lines.Add("</RCC>");
            return String.Join("\n", lines);
        }
    }
}
