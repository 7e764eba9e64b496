// Stand-in for the Windows Phone 8 SDK: the UI thread's dispatcher and DispatcherTimer. The phone driver runs the
// UI thread, on a clock of its own (tests) or on the wall clock (the console phone).
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace System.Windows.Threading
{
    public sealed class Dispatcher
    {
        private sealed class Entry
        {
            public TimeSpan Due;
            public long Order;
            public Action Action;
        }

        private readonly object m_lock = new object();
        private readonly Queue<Action> m_queue = new Queue<Action>();
        private readonly List<Entry> m_timers = new List<Entry>();
        private int m_busy;
        private long m_order;
        private Stopwatch m_wallClock;
        private TimeSpan m_now;

        /// <summary>The phone's time since it started.</summary>
        internal TimeSpan Now
        {
            get { lock (m_lock) { return m_wallClock != null ? m_now + m_wallClock.Elapsed : m_now; } }
        }

        public void BeginInvoke(Action action)
        {
            lock (m_lock)
            {
                m_queue.Enqueue(action);
                Monitor.PulseAll(m_lock);
            }
        }

        /// <summary>Runs work off the UI thread, as a device does; the UI thread counts it as busy until it ends.</summary>
        internal void Background(Action action)
        {
            Busy(1);
            ThreadPool.QueueUserWorkItem(_ => OffThread(action));
        }

        /// <summary>Runs work that arrived off the UI thread; what it throws goes on to the UI thread, as the phone's would end the app.</summary>
        internal void OffThread(Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                var info = ExceptionDispatchInfo.Capture(ex);
                BeginInvoke(() => info.Throw());
            }
            finally
            {
                Busy(-1);
            }
        }

        /// <summary>Counts work under way off the UI thread (+1 when it starts, -1 when it ends).</summary>
        internal void Busy(int change)
        {
            lock (m_lock)
            {
                m_busy += change;
                Monitor.PulseAll(m_lock);
            }
        }

        internal object Schedule(TimeSpan delay, Action action)
        {
            lock (m_lock)
            {
                var entry = new Entry { Due = Now + delay, Order = m_order++, Action = action };
                m_timers.Add(entry);
                Monitor.PulseAll(m_lock);
                return entry;
            }
        }

        internal void Cancel(object entry)
        {
            lock (m_lock)
            {
                m_timers.Remove((Entry)entry);
            }
        }

        /// <summary>
        /// Runs the UI thread for a span of the phone's own time: queued work first, then each timer as its time comes.
        /// It returns when the span is over and nothing is left to do.
        /// </summary>
        internal void Run(TimeSpan span)
        {
            TimeSpan end = m_now + span;
            while (true)
            {
                Action next = Take(end);
                if (next == null)
                {
                    lock (m_lock)
                    {
                        m_now = end;
                    }
                    return;
                }
                Invoke(next);
            }
        }

        /// <summary>Runs the UI thread on the wall clock; onIdle is asked what to do each time nothing is due, until it says stop.</summary>
        internal void RunOnWallClock(Func<bool> onIdle)
        {
            lock (m_lock)
            {
                m_wallClock = Stopwatch.StartNew();
            }
            while (true)
            {
                Action next = TakeNow(TimeSpan.MaxValue);
                if (next != null)
                {
                    Invoke(next);
                    continue;
                }
                lock (m_lock)
                {
                    if (m_busy > 0)
                    {
                        Monitor.Wait(m_lock, 20);
                        continue;
                    }
                }
                if (!onIdle())
                {
                    return;
                }
                lock (m_lock)
                {
                    if (m_queue.Count == 0)
                    {
                        Monitor.Wait(m_lock, 20);
                    }
                }
            }
        }

        /// <summary>The next work due by the given time; with none, it waits for work off the UI thread, then a short while more for late work.</summary>
        private Action Take(TimeSpan end)
        {
            lock (m_lock)
            {
                bool waited = false;
                while (true)
                {
                    Action next = TakeNow(end);
                    if (next != null)
                    {
                        return next;
                    }
                    if (m_busy > 0)
                    {
                        Monitor.Wait(m_lock);
                    }
                    else if (!waited)
                    {
                        waited = true;
                        Monitor.Wait(m_lock, TimeSpan.FromMilliseconds(50));
                    }
                    else
                    {
                        return null;
                    }
                }
            }
        }

        /// <summary>The next queued work, else the next timer due by the given time (the phone's clock moves to it).</summary>
        private Action TakeNow(TimeSpan end)
        {
            lock (m_lock)
            {
                if (m_queue.Count > 0)
                {
                    return m_queue.Dequeue();
                }
                if (m_busy > 0 && m_wallClock == null)
                {
                    return null;
                }
                Entry first = null;
                foreach (Entry entry in m_timers)
                {
                    if (first == null || entry.Due < first.Due || (entry.Due == first.Due && entry.Order < first.Order))
                    {
                        first = entry;
                    }
                }
                TimeSpan now = Now;
                if (first == null || first.Due > (m_wallClock != null ? now : end))
                {
                    return null;
                }
                m_timers.Remove(first);
                if (m_wallClock == null && first.Due > m_now)
                {
                    m_now = first.Due;
                }
                return first.Action;
            }
        }

        private static void Invoke(Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex) when (Application.Current != null && Application.Current.ReportUnhandled(ex))
            {
            }
        }
    }

    public class DispatcherTimer
    {
        private Dispatcher m_dispatcher;
        private object m_entry;

        public TimeSpan Interval { get; set; }

        public event EventHandler Tick;

        public void Start()
        {
            Stop();
            m_dispatcher = Deployment.Current.Dispatcher;
            m_entry = m_dispatcher.Schedule(Interval, OnTick);
        }

        public void Stop()
        {
            if (m_entry != null)
            {
                m_dispatcher.Cancel(m_entry);
                m_entry = null;
            }
        }

        private void OnTick()
        {
            m_entry = m_dispatcher.Schedule(Interval, OnTick);
            Tick?.Invoke(this, EventArgs.Empty);
        }
    }
}
