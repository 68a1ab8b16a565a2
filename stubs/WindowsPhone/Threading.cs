// Stands in for the phone's one UI thread (System.Windows.Threading): work queued with
// BeginInvoke runs there in order, and DispatcherTimer ticks there.
using System;
using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
using System.Threading;
using WindowsPhone;

namespace System.Windows.Threading
{
    public class Dispatcher
    {
        readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        readonly Thread thread;
        readonly Action<Exception> unhandled;

        internal Dispatcher(Action<Exception> unhandled)
        {
            this.unhandled = unhandled;
            thread = new Thread(Run) { IsBackground = true, Name = "UI" };
            thread.Start();
        }

        public bool CheckAccess()
        {
            return Thread.CurrentThread == thread;
        }

        public void BeginInvoke(Action a)
        {
            queue.Add(a);
        }

        /// <summary>
        /// Runs the work on the UI thread after what is queued already, waits for it, and throws
        /// what it threw.
        /// </summary>
        internal void Invoke(Action a)
        {
            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                queue.Add(() =>
                {
                    try
                    {
                        a();
                    }
                    catch (Exception ex)
                    {
                        error = ex;
                    }
                    done.Set();
                });
                done.Wait();
            }
            if (error != null)
                ExceptionDispatchInfo.Capture(error).Throw();
        }

        /// <summary>
        /// Waits until the UI thread has run all the work queued, including what that work queued.
        /// </summary>
        internal void Settle()
        {
            do
            {
                Invoke(() => { });
            }
            while (queue.Count > 0);
        }

        void Run()
        {
            foreach (Action a in queue.GetConsumingEnumerable())
            {
                try
                {
                    a();
                }
                catch (Exception ex)
                {
                    unhandled(ex);
                }
            }
        }
    }

    public class DispatcherTimer
    {
        Timer timer;

        public TimeSpan Interval { get; set; }

        public event EventHandler Tick;

        public void Start()
        {
            Stop();
            Dispatcher dispatcher = Emulator.Current.Dispatcher;
            Timer started = null;
            // A tick already queued when the timer stops or starts again is dropped.
            started = timer = new Timer(state => dispatcher.BeginInvoke(() =>
            {
                if (timer == started && Tick != null)
                    Tick(this, EventArgs.Empty);
            }), null, Interval, Interval);
        }

        public void Stop()
        {
            if (timer != null)
                timer.Dispose();
            timer = null;
        }
    }
}
