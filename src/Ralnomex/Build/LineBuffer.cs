/*
 * Reassembles text that arrives in arbitrary chunks into whole lines. Each complete line goes to
 * the callback, and an unterminated tail carries over to the next Append; Flush emits that tail at
 * the end.
 */
using System;
using System.Text;

namespace Ralnomex.Build
{
    public class LineBuffer
    {
        private readonly Action<string> _onLineFound;
        private readonly StringBuilder _currentLine;

        public LineBuffer(Action<string> onLineFound)
        {
            _onLineFound = onLineFound;
            _currentLine = new StringBuilder();
        }

        public void Append(string input)
        {
            if (string.IsNullOrEmpty(input))
                return;
            while (input.Contains('\n'))
            {
                var index = input.IndexOf('\n');
                _currentLine.Append(input.Substring(0, index));
                // Every '\r' is stripped, so "a\r\nb" emits "a" and keeps "b", and a later "c\n"
                // emits "bc". Consecutive newlines emit empty lines.
                var line = _currentLine.Replace("\r", "").ToString();
                _currentLine.Clear();
                if (index != input.Length - 1)
                    input = input.Substring(index + 1);
                else
                    input = string.Empty;
                _onLineFound.Invoke(line);
            }
            if (!string.IsNullOrEmpty(input))
                _currentLine.Append(input);
        }

        public void Flush()
        {
            // Unlike Append, Flush does not emit an empty remainder.
            var line = _currentLine.Replace("\r", "").ToString();
            if (!string.IsNullOrEmpty(line))
                _onLineFound.Invoke(line);
        }
    }
}
