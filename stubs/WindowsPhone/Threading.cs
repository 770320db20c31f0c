// Stand-in of Silverlight's UI thread (System.Windows.Threading): one queue of work and timers, run by the
// host (the Emulator or a test) through Pump on the thread that started the app.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;

namespace System.Windows.Threading
{
    public class Dispatcher
    {
        private readonly Queue<Action> _work = new Queue<Action>();
        private readonly List<DispatcherTimer> _timers = new List<DispatcherTimer>();
        private readonly AutoResetEvent _signal = new AutoResetEvent(false);

        /// <summary>The UI thread's dispatcher; the host makes a new one for each app it starts.</summary>
        public static Dispatcher Current { get; private set; } = new Dispatcher();

        /// <summary>Makes the calling thread the UI thread of a new dispatcher, with a synchronization context
        /// that sends background completions and awaited replies back to it.</summary>
        public static void Start()
        {
            Current = new Dispatcher();
            SynchronizationContext.SetSynchronizationContext(new UIContext(Current));
        }

        public void BeginInvoke(Action a)
        {
            lock (_work)
                _work.Enqueue(a);
            _signal.Set();
        }

        internal void AddTimer(DispatcherTimer timer)
        {
            lock (_timers)
            {
                if (!_timers.Contains(timer))
                    _timers.Add(timer);
            }
        }

        internal void RemoveTimer(DispatcherTimer timer)
        {
            lock (_timers)
                _timers.Remove(timer);
        }

        /// <summary>Runs queued work and due timers for the given time. An error that escapes a piece of work
        /// goes to Application.UnhandledException; left unhandled there, it ends the app by leaving Pump.</summary>
        public void Pump(int milliseconds)
        {
            DateTime end = DateTime.UtcNow.AddMilliseconds(milliseconds);
            while (true)
            {
                Action next = null;
                lock (_work)
                {
                    if (_work.Count > 0)
                        next = _work.Dequeue();
                }
                DateTime now = DateTime.UtcNow;
                DateTime wake = end;
                if (next == null)
                {
                    lock (_timers)
                    {
                        foreach (var t in _timers)
                        {
                            if (t.Due <= now && next == null)
                            {
                                var timer = t;
                                timer.Due = now + timer.Interval;
                                next = timer.RaiseTick;
                            }
                            wake = t.Due < wake ? t.Due : wake;
                        }
                    }
                }
                if (next != null)
                    Run(next);
                else if (now >= end)
                    return;
                else
                    _signal.WaitOne(wake - now);
            }
        }

        private static void Run(Action a)
        {
            try
            {
                a();
            }
            catch (Exception e)
            {
                Exception error = e is TargetInvocationException && e.InnerException != null ? e.InnerException : e;
                if (Application.Current == null || !Application.Current.Handle(error))
                    System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw(error);
            }
        }

        private class UIContext : SynchronizationContext
        {
            private readonly Dispatcher _dispatcher;

            public UIContext(Dispatcher dispatcher)
            {
                _dispatcher = dispatcher;
            }

            public override void Post(SendOrPostCallback d, object state)
            {
                _dispatcher.BeginInvoke(() => d(state));
            }

            public override SynchronizationContext CreateCopy()
            {
                return this;
            }
        }
    }

    public class DispatcherTimer
    {
        private readonly Dispatcher _dispatcher = Dispatcher.Current;
        internal DateTime Due;
        public TimeSpan Interval { get; set; }
        public bool IsEnabled { get; private set; }
        public event EventHandler Tick;

        public void Start()
        {
            Due = DateTime.UtcNow + Interval;
            IsEnabled = true;
            _dispatcher.AddTimer(this);
        }

        public void Stop()
        {
            IsEnabled = false;
            _dispatcher.RemoveTimer(this);
        }

        internal void RaiseTick()
        {
            Tick?.Invoke(this, EventArgs.Empty);
        }
    }
}
