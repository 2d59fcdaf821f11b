/*
 * Loads a resource file for the RCC library. Files that are not .qml pass through unchanged, and a
 * .qml file is split into one entry per top-level { } block. The QML text goes through
 * Preprocessor with macros from the defines string, then is rebuilt from the token stream by
 * writing each token back at its recorded line and column. When a block closes at depth zero, the
 * buffered lines become one file, and the buffer is refilled with the tokens that came before the
 * first block, so each later file repeats that header. The first block keeps the original name;
 * later blocks are named from the main name, '#', and the token before their brace.
 */
using System.Text;
using System.Linq;

namespace Ralnomex
{
    internal class PreprocessLoader : RCC.ILoader
    {
        internal Action<String>? LogMessage { get; set; }

        private void Log(String text)
        {
            if (LogMessage != null)
            {
                LogMessage(text);
            }
        }

        private Dictionary<string, Preprocessor.Macro> _macros = null;

        internal PreprocessLoader(String? defines)
        {
            _macros = new Dictionary<string, Preprocessor.Macro>();
            // parse defines "ANDROID;QML_DEVELOP"
            if (!String.IsNullOrEmpty(defines))
            {
                foreach (var str in defines.Split(';'))
                {
                    // Each define becomes a key with a Macro(null) value. Duplicate names collapse
                    // into one key, and empty parts from doubled or trailing ';' become an
                    // empty-named key.
                    _macros[str] = new Preprocessor.Macro(null);
                }
            }
        }
        public Dictionary<string, byte[]> Load(string fileName)
        {
            Dictionary<string, byte[]> files = new Dictionary<string, byte[]>();
            // The whole file is read before the extension check. A non-QML file comes back as a
            // one-entry dictionary under its original name.
            Byte[] data = File.ReadAllBytes(fileName);


            var extension = Path.GetExtension(fileName).ToLower();
            if (extension != ".qml")
            {
                files.Add(fileName, data);
                return files;
            }

            List<String> lines = new List<String>();
            Preprocessor.Preprocess preprocess = new Preprocessor.Preprocess(fileName, null, _macros);
            List<Preprocessor.Token> tokens = preprocess.Do(false);

            String sDir = Path.GetDirectoryName(fileName);
            String sFileName = Path.GetFileNameWithoutExtension(fileName);
            String sExt = Path.GetExtension(fileName);

            // mainFileName keeps the base name, while sFileName is overwritten with each later
            // block's name.
            String mainFileName = sFileName;

            // Grows the buffer with empty lines until the requested index exists, so every line a
            // token names can be written.
            String? GetLine(Int32 index)
            {
                while (lines.Count <= index)
                {
                    lines.Add("");
                }
                return lines[index];
            }

            void SetLine(Int32 index, String? value)
            {
                lines[index] = value;
            }

            // Pads with spaces when the column lies past the end, so tokens keep their columns;
            // inserting "id" at index 4 into "ab" gives "ab  id".
            String StrInsert(String line, Int32 index, String value)
            {
                if (line.Length < index)
                {
                    line += new String(' ', index - line.Length);
                }
                line = line.Insert(index, value);
                return line;
            }

            String? GetToken(Int32 index)
            {
                if (index >= 0 && index < tokens.Count)
                {
                    return tokens[index].Value;
                }
                return null;
            }

            // Token positions are treated as 1-based (line, column), hence the -1. String tokens
            // get their quotes back.
            void InsertToken(Preprocessor.Token token)
            {
                String value = token.Value;
                String? str = GetLine(token.Position.Item1 - 1);
                if (token is Preprocessor.StringToken)
                {
                    value = "\"" + token.Value + "\"";
                }
                str = StrInsert(str, token.Position.Item2 - 1, value);
                SetLine(token.Position.Item1 - 1, str);
            }
            Int32 iToken = 0;
            Int32 iResultMaxFile = 0;
            int iLevelGroup = 0;
            int iPreFileTokenCount = 0;
            foreach (Preprocessor.Token token in tokens)
            {
                var str = token.Value;
                bool isOpToken = token is Preprocessor.OperatorToken;
                if (isOpToken && str == "{")
                {
                    iLevelGroup++;
                    // Only braces at depth one start a new output file; nested braces are copied
                    // as they are.
                    if (iLevelGroup == 1)
                    {
                        var preToken = GetToken(iToken - 1);
                        if(!String.IsNullOrEmpty(preToken))
                        {                            
                            if (iResultMaxFile == 0)
                            {
                                // For the first block, the tokens before its type name form the
                                // header. A dotted name such as A.B { leaves out all three tokens
                                // A . B: with iToken 5 and token 3 being '.', tokens 0 and 1 are
                                // kept.
                                iPreFileTokenCount = Math.Max(GetToken(iToken - 2) == "." ? (iToken - 3) : (iToken - 1), 0);
                            }
                            else
                            {
                                // Later blocks are named Main#Item, then Main#Item1, Main#Item2
                                // for repeats, each checked against the files already added.
                                var i = 0;
                                while (true)
                                {
                                    var suffix = i == 0 ? "" : $"{i}";
                                    var blockName = mainFileName + "#" + preToken + suffix;
                                    var newFileName = Path.Combine(sDir, blockName + sExt);
                                    if (!files.ContainsKey(newFileName))
                                    {
                                        sFileName = blockName;
                                        break;
                                    }
                                    i++;
                                }
                            }
                        }
                    }
                }
                InsertToken(token);
                iToken++;
                if (isOpToken && str == "}")
                {
                    iLevelGroup--;
                    if (iLevelGroup == 0)
                    {
                        var newFileName = Path.Combine(sDir, sFileName + sExt);
                        String text = String.Join("\n", lines);
                        // The block's text is stored UTF-8 encoded, in the source file's
                        // directory.
                        files.Add(newFileName, Encoding.UTF8.GetBytes(text));

                        lines.Clear();
                        // The header tokens are written back into the cleared buffer at their
                        // original positions, so the next file starts with the same leading text.
                        if(iPreFileTokenCount > 0) 
                        { 
                            for (int i = 0; i < iPreFileTokenCount; i++)
                            {
                                InsertToken(tokens[i]);
                            }
                        }
                        iResultMaxFile++;

                    }
                }
            }
            
            // Tokens after the last top-level closing brace are not written to any file.
            return files;
        }
    }
}
