// Stand-in for Crestron's SDK (Crestron.SimplSharp): the string, console and timer types
// that the module calls, doing their work through .NET.
using System;
using System.Threading;

namespace Crestron.SimplSharp
{
    public class SimplSharpString
    {
        private readonly string _value;

        public SimplSharpString(string value)
        {
            _value = value ?? "";
        }

        public static implicit operator SimplSharpString(string value)
        {
            return new SimplSharpString(value);
        }

        public override string ToString()
        {
            return _value;
        }
    }

    public static class CrestronConsole
    {
        /// <summary>
        /// This stub writes to the process's standard output, whereas Crestron's PrintLine writes
        /// to the control system's console.
        /// </summary>
        public static void PrintLine(string message)
        {
            Console.WriteLine(message);
        }
    }

    public delegate void CTimerCallbackFunction(object userSpecific);

    /// <summary>One-shot or repeating timer on System.Threading.Timer.</summary>
    public class CTimer : IDisposable
    {
        private readonly Timer _timer;

        public CTimer(CTimerCallbackFunction callback, long dueTime)
            : this(callback, null, dueTime, Timeout.Infinite)
        {
        }

        public CTimer(CTimerCallbackFunction callback, object userSpecific, long dueTime, long repeatPeriod)
        {
            _timer = new Timer(delegate(object state) { callback(state); }, userSpecific, dueTime, repeatPeriod);
        }

        public void Reset(long dueTime)
        {
            Reset(dueTime, Timeout.Infinite);
        }

        public void Reset(long dueTime, long repeatPeriod)
        {
            _timer.Change(dueTime, repeatPeriod);
        }

        public void Stop()
        {
            _timer.Change(Timeout.Infinite, Timeout.Infinite);
        }

        public void Dispose()
        {
            _timer.Dispose();
        }
    }
}
