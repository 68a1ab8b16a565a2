// Stands in for the phone's scheduler (Microsoft.Phone.Scheduler): the phone keeps the actions by
// name and runs a background agent for a scheduled task.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using WindowsPhone;

namespace Microsoft.Phone.Scheduler
{
    public abstract class ScheduledAction
    {
        protected ScheduledAction(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
        public DateTime BeginTime { get; set; }
        public DateTime ExpirationTime { get; set; }
    }

    public abstract class ScheduledNotification : ScheduledAction
    {
        protected ScheduledNotification(string name) : base(name)
        {
        }

        public string Content { get; set; }
        public string Title { get; set; }
    }

    /// <summary>
    /// Title can be set here, while the phone's Alarm throws NotSupportedException when it is set.
    /// </summary>
    public sealed class Alarm : ScheduledNotification
    {
        public Alarm(string name) : base(name)
        {
        }

        public Uri Sound { get; set; }
    }

    public sealed class Reminder : ScheduledNotification
    {
        public Reminder(string name) : base(name)
        {
        }

        public Uri NavigationUri { get; set; }
    }

    public abstract class ScheduledTask : ScheduledAction
    {
        protected ScheduledTask(string name) : base(name)
        {
            // The phone lets a task run for two weeks unless the app says otherwise.
            ExpirationTime = DateTime.Now.AddDays(14);
        }

        public string Description { get; set; }
    }

    public sealed class PeriodicTask : ScheduledTask
    {
        public PeriodicTask(string name) : base(name)
        {
        }
    }

    public sealed class ResourceIntensiveTask : ScheduledTask
    {
        public ResourceIntensiveTask(string name) : base(name)
        {
        }
    }

    public static class ScheduledActionService
    {
        static Dictionary<string, ScheduledAction> Actions
        {
            get { return Emulator.Current.Actions; }
        }

        public static void Add(ScheduledAction action)
        {
            lock (Actions)
            {
                if (Actions.ContainsKey(action.Name))
                    throw new InvalidOperationException("BNS Error: The action with the same name already exists.");
                var task = action as ScheduledTask;
                // Begin and expiration times are not checked. The phone rejects a notification
                // whose begin time has passed and a task set to expire more than two weeks ahead.
                if (task != null && string.IsNullOrEmpty(task.Description))
                    throw new ArgumentException("A scheduled task needs a description.");
                Actions.Add(action.Name, action);
            }
        }

        public static ScheduledAction Find(string name)
        {
            lock (Actions)
            {
                ScheduledAction action;
                return Actions.TryGetValue(name, out action) ? action : null;
            }
        }

        public static void Remove(string name)
        {
            lock (Actions)
            {
                if (!Actions.Remove(name))
                    throw new InvalidOperationException("BNS Error: The action does not exist.");
            }
        }

        public static void Replace(ScheduledAction action)
        {
            Remove(action.Name);
            Add(action);
        }

        public static IEnumerable<T> GetActions<T>() where T : ScheduledAction
        {
            lock (Actions)
            {
                return Actions.Values.OfType<T>().ToList();
            }
        }
    }

    public abstract class ScheduledTaskAgent
    {
        readonly ManualResetEvent completed = new ManualResetEvent(false);

        protected abstract void OnInvoke(ScheduledTask task);

        protected void NotifyComplete()
        {
            completed.Set();
        }

        /// <summary>
        /// The phone's scheduler runs the agent for a task here; true once the run has called
        /// NotifyComplete within the time the phone gives it.
        /// </summary>
        public bool Run(ScheduledTask task, TimeSpan timeout)
        {
            completed.Reset();
            OnInvoke(task);
            return completed.WaitOne(timeout);
        }
    }
}
