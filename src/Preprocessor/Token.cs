namespace Preprocessor
{
    /// <summary>
    /// A piece of the source: its text and the 1-based line and column where it starts. A
    /// character that is of no other kind is a plain Token.
    /// </summary>
    public class Token
    {
        public string Value { get; }
        public Tuple<int, int> Position { get; }

        public Token(string value, int line, int column)
        {
            Value = value;
            Position = Tuple.Create(line, column);
        }
    }

    public class OperatorToken : Token
    {
        public OperatorType Type { get; }

        public OperatorToken(OperatorType type, string value, int line, int column) : base(value, line, column)
        {
            Type = type;
        }
    }

    public class KeywordToken : Token
    {
        public KeywordType Type { get; }

        public KeywordToken(KeywordType type, string value, int line, int column) : base(value, line, column)
        {
            Type = type;
        }
    }

    /// <summary>
    /// A "…" literal. Value is the text between the quotes, with its escapes as written.
    /// </summary>
    public class StringToken : Token
    {
        public StringToken(string value, int line, int column) : base(value, line, column) { }
    }

    /// <summary>
    /// A '…' literal. Value keeps the quotes.
    /// </summary>
    public class CharToken : Token
    {
        public CharToken(string value, int line, int column) : base(value, line, column) { }
    }

    public class IdentifierToken : Token
    {
        public IdentifierToken(string value, int line, int column) : base(value, line, column) { }
    }

    public class NumberToken : Token
    {
        public NumberToken(string value, int line, int column) : base(value, line, column) { }
    }

    public class CommentToken : Token
    {
        public CommentToken(string value, int line, int column) : base(value, line, column) { }
    }
}
