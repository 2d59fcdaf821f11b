/*
 * Gives build tasks a shared logging layer: every message goes through an optional LogAction
 * callback, and helper methods frame work in coloured separator lines. ExecuteAction and
 * ExecuteActionAsync log a banner with the uppercased label and an optional name. They then run
 * and time the action, and log the elapsed time in a '=' rule followed by a blank line. MakeString
 * builds every one of these rules to the width given at construction.
 */
using Pastel;
using System;
using System.Diagnostics;
using System.Drawing;
using System.Threading.Tasks;
namespace Ralnomex.Build
{
    internal class BaseTask
    {
        /// <summary>
        /// Target width of each separator line, 150 unless the constructor is given another value;
        /// a title too long for it widens only that one line.
        /// </summary>
        private int _lineLength;

        internal BaseTask(LogAction logAction, int lineLength = 150)
        {
            LogAction = logAction;
            _lineLength = lineLength;
        }

        protected LogAction LogAction { get; set; }

        /// <summary>
        /// When no LogAction is set, logging is silently skipped.
        /// </summary>
        protected void Log(string text)
            => LogAction?.Invoke(text);

        protected void Error(string text)
            => Log("Error: " + text);

        protected void LogSeparator()
        {
            Log(MakeString('-', _lineLength));
        }

        protected void ExecuteAction(string label, Action act)
            => ExecuteAction(label, null, act);

        protected void ExecuteAction(string label, string name, Action act)
        {
            Log(MakeString('-', _lineLength, label.ToUpper()));
            if (!string.IsNullOrEmpty(name))
            {
                Log(name.Pastel(RalnomexColor));
                Log(MakeString('-', _lineLength));
            }
            if (act != null)
            {
                Stopwatch sw = new();
                sw.Start();
                // If the action throws, the timing footer and the trailing blank line are not
                // logged.
                act.Invoke();
                sw.Stop();
                Log(MakeString('=', _lineLength, $"{sw.Elapsed}"));
            }
            Log("");
        }

        public Task ExecuteActionAsync(string label, Func<Task> act)
            => ExecuteActionAsync(label, null, act);

        public async Task ExecuteActionAsync(string label, string name, Func<Task> act)
        {
            Log(MakeString('-', _lineLength, label.ToUpper()));
            if (!string.IsNullOrEmpty(name))
            {
                Log(name.Pastel(RalnomexColor));
                Log(MakeString('-', _lineLength));
            }
            if (act != null)
            {
                Stopwatch sw = new();
                sw.Start();
                await act.Invoke();
                sw.Stop();
                Log(MakeString('=', _lineLength, $"{sw.Elapsed}"));
            }
            Log("");
        }

        protected string MakeString(char symbol, int length, string title = "")
        {
            int titleLen = 0;
            if (!string.IsNullOrEmpty(title))
            {
                title = " " + title.Trim() + " ";
                titleLen = title.Length;
                length = Math.Max(length, titleLen + 2);
            }
            // Math.Round uses banker's rounding, so width 150 with title " build " (7 chars) gives
            // side = round(71.5) = 72 and right = 71. Forcing length to at least titleLen + 2
            // keeps at least one symbol on each side.
            int side = (int)Math.Round((length - titleLen) / 2d);
            int right = length - titleLen - side;
            return (new string(symbol, side) + title + new string(symbol, right)).Pastel(RalnomexColor);
        }
        public static Color RalnomexColor = Color.FromArgb(31, 77, 162);
    }
}
