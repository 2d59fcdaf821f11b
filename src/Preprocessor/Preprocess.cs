namespace Preprocessor
{
    /// <summary>
    /// Tokenizes a C or QML source and runs its conditional directives against the defined
    /// macros, giving the tokens of the active lines.
    /// </summary>
    public class Preprocess
    {
        private static readonly Dictionary<OperatorType, string> Spellings = new()
        {
            { OperatorType.DiTokenPaste, "%:%:" }, { OperatorType.Ellipsis, "..." },
            { OperatorType.RightAssign, ">>=" }, { OperatorType.LeftAssign, "<<=" },
            { OperatorType.AddAssign, "+=" }, { OperatorType.SubAssign, "-=" }, { OperatorType.MulAssign, "*=" },
            { OperatorType.DivAssign, "/=" }, { OperatorType.ModAssign, "%=" }, { OperatorType.AndAssign, "&=" },
            { OperatorType.XorAssign, "^=" }, { OperatorType.OrAssign, "|=" }, { OperatorType.RightOp, ">>" },
            { OperatorType.LeftOp, "<<" }, { OperatorType.IncOp, "++" }, { OperatorType.DecOp, "--" },
            { OperatorType.PtrOp, "->" }, { OperatorType.AndOp, "&&" }, { OperatorType.OrOp, "||" },
            { OperatorType.LeOp, "<=" }, { OperatorType.GeOp, ">=" }, { OperatorType.EqOp, "==" },
            { OperatorType.NeOp, "!=" }, { OperatorType.DiLeftSquare, "<:" }, { OperatorType.DiRightSquare, ":>" },
            { OperatorType.DiLeftBrace, "<%" }, { OperatorType.DiRightBrace, "%>" }, { OperatorType.DiHash, "%:" },
            { OperatorType.TokenPaste, "##" }, { OperatorType.Backslash, "\\" }, { OperatorType.Semicolon, ";" },
            { OperatorType.LeftBrace, "{" }, { OperatorType.RightBrace, "}" }, { OperatorType.Comma, "," },
            { OperatorType.Colon, ":" }, { OperatorType.Assign, "=" }, { OperatorType.LeftParen, "(" },
            { OperatorType.RightParen, ")" }, { OperatorType.LeftSquare, "[" }, { OperatorType.RightSquare, "]" },
            { OperatorType.Dot, "." }, { OperatorType.BitAnd, "&" }, { OperatorType.Not, "!" },
            { OperatorType.BitNot, "~" }, { OperatorType.Minus, "-" }, { OperatorType.Plus, "+" },
            { OperatorType.Multiply, "*" }, { OperatorType.Divide, "/" }, { OperatorType.Modulo, "%" },
            { OperatorType.Less, "<" }, { OperatorType.Greater, ">" }, { OperatorType.Xor, "^" },
            { OperatorType.BitOr, "|" }, { OperatorType.QuestionMark, "?" }, { OperatorType.Hash, "#" },
        };

        // The longest spelling is matched first, so "<<=" is one token and not "<<" and "=".
        private static readonly List<KeyValuePair<OperatorType, string>> Operators =
            Spellings.OrderByDescending(pair => pair.Value.Length).ToList();

        private static readonly Dictionary<string, KeywordType> Keywords = Enum.GetValues<KeywordType>()
            .Where(keyword => keyword != KeywordType.None)
            .ToDictionary(keyword => keyword.ToString().ToLowerInvariant());

        private class Condition
        {
            public bool ParentActive;
            public bool Active;
            public bool Taken;
            public int Line;
        }

        private readonly string _fileName;
        private readonly string _text;
        private readonly Dictionary<string, Macro> _macros;
        private readonly Stack<Condition> _conditions = new();

        public Preprocess(string fileName, string? text, Dictionary<string, Macro> macros)
        {
            _fileName = fileName;
            _text = text ?? File.ReadAllText(fileName);
            // The file's own #define and #undef change a copy, so they do not reach other files.
            _macros = new Dictionary<string, Macro>(macros);
        }

        private bool IsActive => _conditions.Count == 0 || _conditions.Peek().Active;

        private Exception Error(int line, string message)
        {
            return new Exception($"{_fileName}({line}): {message}");
        }

        public List<Token> Do(bool keepComments)
        {
            List<Token> tokens = Tokenize();
            List<Token> result = [];
            for (int i = 0; i < tokens.Count; i++)
            {
                Token token = tokens[i];
                int line = token.Position.Item1;
                // A '#' that starts its line begins a directive, which runs to the end of the line.
                if (token is OperatorToken { Type: OperatorType.Hash } && (i == 0 || tokens[i - 1].Position.Item1 != line))
                {
                    List<Token> directive = [];
                    while (i + 1 < tokens.Count && tokens[i + 1].Position.Item1 == line)
                    {
                        i++;
                        if (tokens[i] is not CommentToken)
                        {
                            directive.Add(tokens[i]);
                        }
                    }
                    RunDirective(directive, line);
                }
                else if (IsActive && (keepComments || token is not CommentToken))
                {
                    result.Add(token);
                }
            }

            if (_conditions.Count > 0)
            {
                throw Error(_conditions.Peek().Line, "#if without #endif");
            }
            return result;
        }

        private void RunDirective(List<Token> directive, int line)
        {
            string name = directive.Count > 0 ? directive[0].Value : "";
            List<Token> args = directive.Skip(1).ToList();
            bool active = IsActive;
            switch (name)
            {
                case "if":
                    Push(active && Evaluate(args, line) != 0, active, line);
                    break;
                case "ifdef":
                case "ifndef":
                    Push(active && args.Count > 0 && _macros.ContainsKey(args[0].Value) == (name == "ifdef"), active, line);
                    break;
                case "elif":
                    Condition elif = Open(name, line);
                    elif.Active = !elif.Taken && elif.ParentActive && Evaluate(args, line) != 0;
                    elif.Taken |= elif.Active;
                    break;
                case "else":
                    Condition other = Open(name, line);
                    other.Active = other.ParentActive && !other.Taken;
                    other.Taken = true;
                    break;
                case "endif":
                    Open(name, line);
                    _conditions.Pop();
                    break;
                case "define":
                    if (active && args.Count > 0)
                    {
                        _macros[args[0].Value] = new Macro(args.Count > 1 ? string.Join(" ", args.Skip(1).Select(t => t.Value)) : null);
                    }
                    break;
                case "undef":
                    if (active && args.Count > 0)
                    {
                        _macros.Remove(args[0].Value);
                    }
                    break;
            }
        }

        private void Push(bool value, bool parentActive, int line)
        {
            _conditions.Push(new Condition { ParentActive = parentActive, Active = value, Taken = value, Line = line });
        }

        private Condition Open(string name, int line)
        {
            return _conditions.Count > 0 ? _conditions.Peek() : throw Error(line, $"#{name} without #if");
        }

        /// <summary>
        /// Evaluates an #if expression with C's precedence: || below &amp;&amp;, below == and !=,
        /// below the comparisons, below ! and parentheses.
        /// </summary>
        private long Evaluate(List<Token> tokens, int line)
        {
            int pos = 0;
            long result = Or();
            if (pos < tokens.Count)
            {
                throw Error(line, "unexpected " + tokens[pos].Value);
            }
            return result;

            bool Accept(string op)
            {
                if (pos < tokens.Count && tokens[pos] is OperatorToken && tokens[pos].Value == op)
                {
                    pos++;
                    return true;
                }
                return false;
            }

            Token Next()
            {
                return pos < tokens.Count ? tokens[pos++] : throw Error(line, "expression expected");
            }

            // Both sides of || and && are read, so that the whole expression is parsed.
            long Or()
            {
                long value = And();
                while (Accept("||"))
                {
                    value = (And() != 0 | value != 0) ? 1 : 0;
                }
                return value;
            }

            long And()
            {
                long value = Equality();
                while (Accept("&&"))
                {
                    value = (Equality() != 0 & value != 0) ? 1 : 0;
                }
                return value;
            }

            long Equality()
            {
                long value = Relational();
                while (true)
                {
                    if (Accept("=="))
                        value = value == Relational() ? 1 : 0;
                    else if (Accept("!="))
                        value = value != Relational() ? 1 : 0;
                    else
                        return value;
                }
            }

            long Relational()
            {
                long value = Unary();
                while (true)
                {
                    if (Accept("<="))
                        value = value <= Unary() ? 1 : 0;
                    else if (Accept(">="))
                        value = value >= Unary() ? 1 : 0;
                    else if (Accept("<"))
                        value = value < Unary() ? 1 : 0;
                    else if (Accept(">"))
                        value = value > Unary() ? 1 : 0;
                    else
                        return value;
                }
            }

            long Unary()
            {
                if (Accept("!"))
                {
                    return Unary() == 0 ? 1 : 0;
                }
                if (Accept("("))
                {
                    long value = Or();
                    return Accept(")") ? value : throw Error(line, "')' expected");
                }

                Token token = Next();
                if (token.Value == "defined")
                {
                    bool parenthesis = Accept("(");
                    string name = Next().Value;
                    if (parenthesis && !Accept(")"))
                    {
                        throw Error(line, "')' expected");
                    }
                    return _macros.ContainsKey(name) ? 1 : 0;
                }
                if (token is NumberToken)
                {
                    string digits = token.Value.TrimEnd('u', 'U', 'l', 'L');
                    return digits.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? Convert.ToInt64(digits[2..], 16) : long.Parse(digits);
                }
                if (token is IdentifierToken || token is KeywordToken)
                {
                    return _macros.TryGetValue(token.Value, out Macro? macro) && long.TryParse(macro.Value, out long number) ? number : 0;
                }
                throw Error(line, "unexpected " + token.Value);
            }
        }

        private List<Token> Tokenize()
        {
            List<Token> tokens = [];
            string s = _text;
            int i = 0;
            int line = 1;
            int column = 1;
            while (i < s.Length)
            {
                char c = s[i];
                char next = i + 1 < s.Length ? s[i + 1] : '\0';
                if (char.IsWhiteSpace(c))
                {
                    Advance(1);
                    continue;
                }

                int end = i + 1;
                Token token;
                if (c == '/' && next == '/')
                {
                    end = s.IndexOf('\n', i);
                    end = end < 0 ? s.Length : end;
                    token = new CommentToken(s[i..end], line, column);
                }
                else if (c == '/' && next == '*')
                {
                    end = s.IndexOf("*/", i + 2, StringComparison.Ordinal);
                    end = end < 0 ? s.Length : end + 2;
                    token = new CommentToken(s[i..end], line, column);
                }
                else if (c == '"' || c == '\'')
                {
                    while (end < s.Length && s[end] != c && s[end] != '\n')
                    {
                        end += s[end] == '\\' ? 2 : 1;
                    }
                    end = Math.Min(end, s.Length);
                    bool closed = end < s.Length && s[end] == c;
                    end += closed ? 1 : 0;
                    token = !closed ? new Token(s[i..end], line, column)
                          : c == '"' ? new StringToken(s[(i + 1)..(end - 1)], line, column)
                          : new CharToken(s[i..end], line, column);
                }
                else if (char.IsDigit(c) || (c == '.' && char.IsDigit(next)))
                {
                    while (end < s.Length && (char.IsLetterOrDigit(s[end]) || s[end] == '.' || s[end] == '_'))
                    {
                        end++;
                    }
                    token = new NumberToken(s[i..end], line, column);
                }
                else if (char.IsLetter(c) || c == '_' || c == '$')
                {
                    while (end < s.Length && (char.IsLetterOrDigit(s[end]) || s[end] == '_' || s[end] == '$'))
                    {
                        end++;
                    }
                    string word = s[i..end];
                    token = Keywords.TryGetValue(word, out KeywordType keyword) ? new KeywordToken(keyword, word, line, column)
                                                                               : new IdentifierToken(word, line, column);
                }
                else
                {
                    MatchOperator(out token, out end);
                }

                tokens.Add(token);
                Advance(end - i);
            }
            return tokens;

            void MatchOperator(out Token token, out int end)
            {
                foreach (KeyValuePair<OperatorType, string> op in Operators)
                {
                    if (string.CompareOrdinal(s, i, op.Value, 0, op.Value.Length) == 0)
                    {
                        token = new OperatorToken(op.Key, op.Value, line, column);
                        end = i + op.Value.Length;
                        return;
                    }
                }
                token = new Token(s[i].ToString(), line, column);
                end = i + 1;
            }

            void Advance(int count)
            {
                for (int k = 0; k < count; k++, i++)
                {
                    if (s[i] == '\n')
                    {
                        line++;
                        column = 1;
                    }
                    else
                    {
                        column++;
                    }
                }
            }
        }
    }
}
