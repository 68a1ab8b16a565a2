/*
 * Runs as a Windows Phone scheduled background agent: it opens the local work-item database and
 * shows a toast for each item that is Working and has the reminder flag set. It then disposes the
 * database and reports completion.
 */
using System;
using System.Linq;
using System.Windows;
using Microsoft.Phone.Scheduler;
using Microsoft.Phone.Shell;

namespace WorkTime
{
    public class TaskScheduler : ScheduledTaskAgent
    {
        protected override void OnInvoke(ScheduledTask task)
        {
            var dataContext = new WorkItemDataContext();
            // One toast object is reused, and each Show displays the fields as set at that moment,
            // so three matching items produce three toasts.
            var toast = new ShellToast();

            // The query has no filter, so every stored row is loaded and the status and flag test
            // happens in the loop.
            var workingItems = from item 
                               in dataContext.WorkItems
                               select item;

            foreach (WorkItemEntity workingItem in workingItems)
            {
                if (workingItem.Status == Status.Working && workingItem.EnableCheckOutToastReminder)
                {
                    toast.Title = "Check-in Reminder";
                    toast.Content = String.Format("Work item '{0}'",  workingItem.Name);
                    // The item name goes into the query string, escaped, so the page that opens knows
                    // which item to show.
                    toast.NavigationUri = new Uri("/WorkItem.xaml?name=" + Uri.EscapeDataString(workingItem.Name), UriKind.Relative);
                    toast.Show();
                }
            }

            dataContext.Dispose();
            // NotifyComplete tells the scheduler this run has finished, after the database has
            // been closed.
            NotifyComplete();
        }
    }
}
