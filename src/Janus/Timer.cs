/*
 * Wraps a Crestron CTimer as AsyncTimer, a named one-shot or repeating timer that calls a user
 * Callback and passes itself as the argument. Callback must be set before Start, CreateTimer or
 * CreateTimerWithRepeat is called. Those methods build the CTimer on first use and reset the same
 * one afterwards, under a Sync lock that Stop also takes. Running tracks whether a fire is still
 * expected. Exceptions thrown by the callback are logged, not propagated.
 */
using System;
using System.Threading;
using Crestron.SimplSharp;
using Janus.Debug;

namespace Janus.Timer
{
    public delegate void TimerCallback(AsyncTimer firedBy);

    public class AsyncTimer : IDisposable
    {
        // A more detailed Debugging logger
        private readonly Janus.Debug.Debug DBG;
        
        private bool _disposed;
        private int _startDelay;
        private int _repeat;
        /// <summary>
        /// True from creation until a one-shot timer fires or Stop is called; a repeating timer
        /// stays true until Stop.
        /// </summary>
        private bool _running;
        private CTimer _timer;

        public int StartDelay
        {
            get { return _startDelay; }
        }

        public int Repeat
        {
            get { return _repeat; }
        }

        public TimerCallback Callback { get; set; }
        public string Name { get; set; }

        public bool Running
        {
            get { return _running; }
        }

        public AsyncTimer() : this(null)
        {
        }

        private readonly Janus.Utils.Sync _timerLock = new Janus.Utils.Sync();
        
        public AsyncTimer(string name)
        {
            this.DBG = new Debug.Debug(this, true);
            
            Name = name;
        }

        /// <summary>
        /// The finalizer only marks the object disposed; the CTimer is released only through
        /// Dispose().
        /// </summary>
        ~AsyncTimer()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing && _timer != null)
                {
                    _timer.Dispose();
                    _timer = null;
                }
                _disposed = true;
            }
        }
        
        /// <summary>
        /// Start and CreateTimer perform the same one-shot creation.
        /// </summary>
        public void Start(int time)
        {
            CreateTimer(time);
        }

        /// <summary>
        /// A repeat of 0 gives a one-shot timer, because TimerCreation treats zero as no repeat.
        /// </summary>
        public void CreateTimerWithRepeat(int time, int repeat)
        {
            TimerCreation(time, repeat);
        }

        public void CreateTimer(int time)
        {
            TimerCreation(time, 0);
        }

        // Stop is used to stop the current running timer
        public void Stop()
        {
            DBG.v((Name ?? "") + ": Locking to stop timer");
            // Running is cleared before the lock is taken, so it reads false at once. The CTimer
            // is stopped but kept, so a later create resets it instead of building a new one.
            _running = false;

            try
            {
                _timerLock.Lock();
                DBG.d((Name ?? "") + ": Stopping timer");

                if (_timer != null)
                {
                    _timer.Stop();
                }
            }
            finally
            {
                _timerLock.Unlock();
                DBG.v((Name ?? "") + ": Unlocked timer for stop");
            }
        }

        private void TimerCallback(object state)
        {
            // A one-shot timer clears Running before the callback runs, so a callback that
            // restarts the timer leaves Running true.
            if (_repeat == 0)
            {
                _running = false;     // A repeating timer runs on until stopped
            }
            if (Callback != null)
            {
                DBG.v((Name ?? "") + ": Calling timer callback ");
                try
                {
                    Callback(this);
                }
                catch (Exception exception)
                {
                    DBG.d((Name ?? "")+ ": Callback threw exception: " + exception);
                }
            }
            else
            {
                DBG.v((Name ?? "") + ": null callback - ending timer");
                // If Callback was cleared after the timer started, the timer is stopped rather
                // than firing with nothing to call.
                Stop();
            }
        }

        private void TimerCreation(int time, int repeat)
        {
            // With no callback, no timer is created or reset, and the previous delay and repeat
            // values are kept.
            if (Callback == null)
            {
                DBG.e((Name ?? "") + ": Callback is null. Can not start a timer with a null value in Callback.");
                return;
            }
            _startDelay = time;
            _repeat = repeat;

            if (_repeat == 0)
            {
                // The Unlocks for this need to be managed individually to make sure there is no deadlock

                DBG.v((Name ?? "") + ": Locking to create timer with delay of: " + time + "ms");
                try
                {
                    _timerLock.Lock();
                    if (_timer == null)
                    {
                        DBG.d((Name ?? "") + ": Creating timer with delay of: " + time + "ms");
                        // A one-shot CTimer fires once after time milliseconds; Reset(time)
                        // re-arms the existing timer with the new delay.
                        _timer = new CTimer(TimerCallback, time);
                    }
                    else
                    {
                        DBG.d((Name ?? "") + ": Resetting timer to delay of: " + time + "ms");
                        _timer.Reset(time);
                    }
                    _running = true;
                }
                finally
                {
                    _timerLock.Unlock();
                    DBG.v((Name ?? "") + ": Unlocked timer for create");
                }

            }
            else
            {
                DBG.d((Name ?? "") + ": Locking to create timer with delay of: " + time + "ms and repeating every " + repeat + "ms");
                try
                {
                    _timerLock.Lock();


                    _running = true;

                    if (_timer == null)
                    {
                        DBG.d((Name ?? "") + ": Creating timer with delay of: " + time + "ms and repeating every " + repeat + "ms");
                        // Example: time 500 and repeat 1000 fires first after 500 ms, then every
                        // 1000 ms until Stop.
                        _timer = new CTimer(TimerCallback, null, time, repeat);
                    }
                    else
                    {
                        DBG.d((Name ?? "") + ": Resetting timer to delay of: " + time + "ms and repeating every " + repeat + "ms");
                        _timer.Reset(time, repeat);
                    }
                }
                finally
                {
                    _timerLock.Unlock();
                    DBG.v((Name ?? "") + ": Unlocked timer for create");
                }
            }
        }
    }
}
