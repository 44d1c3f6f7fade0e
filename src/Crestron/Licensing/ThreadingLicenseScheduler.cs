/*
 * Runs named callbacks on System.Threading timers, one timer per name, held in a dictionary that
 * also serves as the lock. Start replaces any timer with the same name. A one-shot timer removes
 * itself from the dictionary before its callback runs, while a repeating timer stays until Stop or
 * Dispose. Callback exceptions are logged, not rethrown, and after Dispose every Start is ignored.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace EvvoNia.Crestron.Licensing
{
    /// <summary>
    /// Allocates a Timer per activation and never reuses the handle.
    /// </summary>
    public sealed class ThreadingLicenseScheduler : ILicenseScheduler, IDisposable
    {
        private readonly Action<string> _log;
        private readonly Dictionary<string, Timer> _timers =
            new Dictionary<string, Timer>(StringComparer.Ordinal);
        private bool _disposed;

        public ThreadingLicenseScheduler(Action<string> log = null)
        {
            _log = log;
        }

        public DateTime UtcNow => DateTime.UtcNow;

        public void Start(string name, TimeSpan interval, bool repeat, Action callback)
        {
            lock (_timers)
            {
                if (_disposed)
                {
                    return;
                }
                // Stop takes the same lock again, which Monitor allows on the same thread.
                Stop(name);
                Timer timer = null;
                // The timer is created stopped and armed only after it is stored, so the callback
                // cannot fire before the variable and the dictionary entry are set.
                timer = new Timer(_ =>
                {
                    if (!repeat)
                    {
                        lock (_timers)
                        {
                            Timer current;
                            // The entry is removed only if it is still this timer, so a newer
                            // timer started under the same name is kept. IsRunning is already
                            // false while a one-shot callback runs.
                            if (_timers.TryGetValue(name, out current) && ReferenceEquals(current, timer))
                            {
                                _timers.Remove(name);
                            }
                        }
                        timer?.Dispose();
                    }
                    try
                    {
                        // The callback runs outside the lock, so it may call Start or Stop for any
                        // name, including its own.
                        callback();
                    }
                    catch (Exception ex)
                    {
                        _log?.Invoke("License timer '" + name + "' failed: " + ex);
                    }
                }, null, Timeout.Infinite, Timeout.Infinite);
                _timers[name] = timer;
                // A repeating timer uses the interval as its period; a one-shot timer gets an
                // infinite period.
                timer.Change(interval, repeat ? interval : Timeout.InfiniteTimeSpan);
            }
        }

        public void Stop(string name)
        {
            lock (_timers)
            {
                Timer timer;
                if (_timers.TryGetValue(name, out timer))
                {
                    _timers.Remove(name);
                    // Disposing a timer does not wait for a callback that is already running, so
                    // that callback may still finish after Stop returns.
                    timer.Dispose();
                }
            }
        }

        public bool IsRunning(string name)
        {
            lock (_timers)
            {
                return _timers.ContainsKey(name);
            }
        }

        public void Dispose()
        {
            lock (_timers)
            {
                _disposed = true;
                foreach (Timer timer in _timers.Values)
                {
                    timer.Dispose();
                }
                _timers.Clear();
            }
        }
    }
}
