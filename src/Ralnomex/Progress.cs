/*
 * Reports progress messages, optionally prefixed with a percentage from a callback, to a supplied
 * log action or otherwise to the console.
 */
namespace Ralnomex;

public class Progress
{
    Func<int> _calcPercent;

    public Progress(Func<int> calcPercent = null, LogAction logAction = null)
    {
        _calcPercent = calcPercent;
        this._logAction = logAction;
    }

    public void Report(string message)
    {
        if (_calcPercent != null)
        {
            var percent = _calcPercent.Invoke();
            message = $"[{percent}%] {message}";
        }
        
        if (!string.IsNullOrEmpty(message))
        {
            if (_logAction != null)
            {
                _logAction.Invoke(message);
            }
            else if (message.EndsWith('\r'))
            {
                Console.Write(message);    
            }
            else
            {
                Console.WriteLine(message);
            }
        }
    }

    LogAction _logAction;

}
