/*
 * Tests the WorkTime app on the emulated phone by typing user commands and checking what it
 * prints, and sometimes its database. Each test gets a fresh PhoneSession, so the isolated store
 * starts empty and WorkItems.sdf is rebuilt on launch. Items are created with Add, which relies on
 * an item being saved when its page is left with "back". The "start" command prints the agent,
 * alarms, reminders and tiles the app has scheduled, and "agent" runs the periodic agent once.
 */
using System;
using System.IO.IsolatedStorage;
using System.Linq;
using WorkTime;
using Xunit;

namespace Tests
{
    public class WorkTimeTests
    {
        /// <summary>
        /// Keeps only the text from the last "== " marker on, so a command list that showed several
        /// pages is checked against the final page alone; output with no marker makes Substring
        /// throw.
        /// </summary>
        static string Screen(string printed)
        {
            return printed.Substring(printed.LastIndexOf("== "));
        }

        /// <summary>
        /// Reads the text between "tbxSpentTime: [" and the next ']' as a TimeSpan; for example
        /// "tbxSpentTime: [00:00:02.5]" gives 2.5 seconds.
        /// </summary>
        static double Spent(string screen)
        {
            int at = screen.IndexOf("tbxSpentTime: [") + "tbxSpentTime: [".Length;
            return TimeSpan.Parse(screen.Substring(at, screen.IndexOf(']', at) - at)).TotalSeconds;
        }

        /// <summary>
        /// The "open" command starts the app on its first page, so callers begin at the item list.
        /// </summary>
        static PhoneSession Launch()
        {
            var phone = new PhoneSession(typeof(WorkTime.App).Assembly);
            phone.Do("open");
            return phone;
        }

        /// <summary>
        /// The name is typed before the extra commands, which then run on the new item's page; the
        /// final "back" is what makes the app store the item.
        /// </summary>
        static void Add(PhoneSession phone, string name, params string[] then)
        {
            phone.Do("tap new", "type tbxWorkItemName " + name);
            phone.Do(then);
            phone.Do("back");
        }

        /// <summary>
        /// The database file must exist right after the first "open", before any item is made; the
        /// exit and reopen check that the item was stored, not just kept in memory.
        /// </summary>
        [Fact]
        public void FirstLaunchMakesTheDatabaseAndRegistersTheAgent()
        {
            using (var phone = Launch())
            {
                using (var store = IsolatedStorageFile.GetUserStoreForApplication())
                    Assert.True(store.FileExists("WorkItems.sdf"));
                Assert.Contains("agent WorkTimePeriodicAgent (PeriodicTask)", phone.Do("start"));
                Add(phone, "Report");

                phone.Do("exit");
                phone.Do("open");

                Assert.Contains("Report", Screen(phone.Do("show")));
            }
        }

        /// <summary>
        /// Leaving a new item without typing a name must not add an entry to the list, and the
        /// database must hold exactly the two named items.
        /// </summary>
        [Fact]
        public void NewItemsAreSavedOnLeavingExceptUnnamedOnes()
        {
            using (var phone = Launch())
            {
                phone.Do("tap new", "back");
                Assert.DoesNotContain("[0]", Screen(phone.Do("show")));

                Add(phone, "Report", "date dtpStartDate 2026-12-14 09:00", "date dtpDueDate 2026-12-15 17:00", "type tbxEstimateTime 3");
                Add(phone, "Review");

                string list = Screen(phone.Do("show"));
                Assert.Contains("Report", list);
                Assert.Contains("Review", list);
                using (var db = new WorkItemDataContext())
                    Assert.Equal(2, db.WorkItems.Count());
            }
        }

        /// <summary>
        /// Besides the page fields, this checks the sound chosen with the picker as stored in the
        /// database, and that a changed estimate is kept as ticks. Renaming on the open page must
        /// replace "Report" in the list instead of adding an item, and a fractional estimate must
        /// come back unchanged.
        /// </summary>
        [Fact]
        public void AnItemOpensWithItsValuesAndKeepsAChangedEstimate()
        {
            using (var phone = Launch())
            {
                Add(phone, "Report", "date dtpStartDate 2026-12-14 09:00", "date dtpDueDate 2026-12-15 17:00", "type tbxEstimateTime 3", "tap more", "pick lpkBreakAlarmSound 2");

                string item = Screen(phone.Do("tap Report"));
                Assert.Contains("tbxWorkItemName: [Report]", item);
                Assert.Contains("dtpStartDate: 2026-12-14 09:00", item);
                Assert.Contains("dtpDueDate: 2026-12-15 17:00", item);
                Assert.Contains("tbxEstimateTime: [3]", item);
                Assert.Contains("lpkStatus: < NotStarted >", item);
                using (var db = new WorkItemDataContext())
                    Assert.Equal("Ring04", db.WorkItems.Single().SoundName);

                phone.Do("type tbxEstimateTime 5", "back");

                Assert.Contains("tbxEstimateTime: [5]", Screen(phone.Do("tap Report")));
                using (var db = new WorkItemDataContext())
                    Assert.Equal(TimeSpan.FromHours(5).Ticks, db.WorkItems.Single().EstimatedTimeTicks);

                string list = Screen(phone.Do("type tbxWorkItemName Final", "type tbxEstimateTime 2.5", "back"));
                Assert.Contains("Final", list);
                Assert.DoesNotContain("Report", list);
                Assert.Contains("tbxEstimateTime: [2.5]", Screen(phone.Do("tap Final")));
            }
        }

        /// <summary>
        /// The ranges allow for timing slack. After 2.5 s checked in the total is near 2.5. While
        /// holding, it must stop growing and stay under 3.0. One more second checked in brings it
        /// to about 4.
        /// </summary>
        [Fact]
        public void CheckInAndOutAddTheTimeSpent()
        {
            using (var phone = Launch())
            {
                Add(phone, "Report");
                phone.Do("tap Report");

                string working = Screen(phone.Do("tap check-in", "wait 2.5"));
                Assert.Contains("lpkStatus: < Working >", working);
                Assert.Contains("check-out (Content/Images/pause.png)", working);
                Assert.InRange(Spent(working), 1.9, 2.6);

                string holding = Screen(phone.Do("tap check-out", "wait 1.2"));
                Assert.Contains("lpkStatus: < Holding >", holding);
                Assert.Contains("check-in (Content/Images/play.png)", holding);
                Assert.InRange(Spent(holding), 2.5, 3.0);

                Assert.InRange(Spent(Screen(phone.Do("tap check-in", "wait 1", "tap check-out"))), 3.5, 4.5);
            }
        }

        /// <summary>
        /// With the break alarm picker at 2 and the item checked in, four alarms are expected, one
        /// hour apart from now, named WorkBreakAlarm plus the item ID plus the index 0 to 3.
        /// Checking out must remove every one of them.
        /// </summary>
        [Fact]
        public void BreakAlarmsFollowTheStepWhileCheckedIn()
        {
            using (var phone = Launch())
            {
                Add(phone, "Report", "pick lpkBreakAlarm 2", "pick lpkBreakAlarmSound 1", "tap check-in");
                string id;
                using (var db = new WorkItemDataContext())
                    id = db.WorkItems.Single().ID;

                string start = phone.Do("start");
                for (int i = 0; i < 4; i++)
                {
                    string at = DateTime.Now.AddMinutes(60 * (i + 1)).ToString("yyyy-MM-dd HH:mm");
                    Assert.Contains("alarm WorkBreakAlarm" + id + i + " at " + at + ": \"Stand up and have a rest\", sound content/sounds/Ring02.wma", start);
                }

                phone.Do("tap Report", "tap check-out", "back");

                Assert.DoesNotContain("alarm ", phone.Do("start"));
            }
        }

        /// <summary>
        /// A due date 9 hours away gets a reminder at due minus 8 hours, that is 1 hour from now.
        /// Moving it to 7 hours away must drop that reminder, while the item due in 10 hours keeps
        /// its own.
        /// </summary>
        [Fact]
        public void DueTimeReminderOnlyForDueDatesMoreThanEightHoursAway()
        {
            using (var phone = Launch())
            {
                DateTime due = DateTime.Now.AddHours(9);
                Add(phone, "Report", "date dtpDueDate " + due.ToString("yyyy-MM-dd HH:mm"));
                Add(phone, "Review", "date dtpDueDate " + due.AddHours(1).ToString("yyyy-MM-dd HH:mm"));
                string id;
                using (var db = new WorkItemDataContext())
                    id = db.WorkItems.Single(i => i.Name == "Report").ID;

                string start = phone.Do("start");
                Assert.Contains("reminder DueTimeReminder" + id + " at " + due.AddHours(-8).ToString("yyyy-MM-dd HH:mm") + ": Due Time Reminder: \"Due time for work: Report\" -> /WorkItem.xaml?name=Report", start);
                Assert.Contains("\"Due time for work: Review\"", start);

                phone.Do("tap Report", "date dtpDueDate " + DateTime.Now.AddHours(7).ToString("yyyy-MM-dd HH:mm"), "back");

                start = phone.Do("start");
                Assert.DoesNotContain("Due time for work: Report", start);
                Assert.Contains("\"Due time for work: Review\"", start);
            }
        }

        /// <summary>
        /// The '&amp;' in the name is escaped as %26 in the tile's address. After the rename, the
        /// tile still opens by the old name, which matches no item, so a blank new item page opens.
        /// Naming it "Notes" stores a second item. Switching the toggle off on "Final" must remove
        /// its tile.
        /// </summary>
        [Fact]
        public void LiveTileOpensItsItemAndGoesWhenSwitchedOff()
        {
            using (var phone = Launch())
            {
                Add(phone, "R&D", "toggle tglCreateLiveTile");

                Assert.Contains("tile \"R&D\" -> /WorkItem.xaml?name=R%26D, back \"NotStarted\"", phone.Do("start"));
                Assert.Contains("tbxWorkItemName: [R&D]", Screen(phone.Do("open R&D")));

                phone.Do("type tbxWorkItemName Final", "back");
                Assert.Contains("tbxWorkItemName: [New work item]", Screen(phone.Do("open R&D")));
                phone.Do("type tbxWorkItemName Notes", "back");
                string list = Screen(phone.Do("open WorkTime"));
                Assert.Contains("Final", list);
                Assert.Contains("Notes", list);

                phone.Do("open Final", "toggle tglCreateLiveTile", "back");

                Assert.DoesNotContain("tile \"Final\"", phone.Do("start"));
            }
        }

        /// <summary>
        /// "more" shows the extra options, such as the live tile toggle, and changes the button to
        /// "less"; "less" hides them again.
        /// </summary>
        [Fact]
        public void MoreShowsTheOptionsAndLessHidesThem()
        {
            using (var phone = Launch())
            {
                phone.Do("tap new");

                string more = Screen(phone.Do("tap more"));
                Assert.Contains("tglCreateLiveTile: Off", more);
                Assert.Contains("| less (", more);

                string less = Screen(phone.Do("tap less"));
                Assert.DoesNotContain("tglCreateLiveTile", less);
                Assert.Contains("| more (", less);
            }
        }

        /// <summary>
        /// With the toast reminder on and the item checked in, one agent run must raise a toast
        /// that links to the item; after check-out, a run must raise none.
        /// </summary>
        [Fact]
        public void AgentRemindsOfACheckedInItemUntilItIsCheckedOut()
        {
            using (var phone = Launch())
            {
                Add(phone, "Report", "toggle tglCheckOutToastReminder", "tap check-in");

                Assert.Contains("[toast] Check-in Reminder: Work item 'Report' -> /WorkItem.xaml?name=Report", phone.Do("agent WorkTimePeriodicAgent"));

                phone.Do("tap Report", "tap check-out", "back");

                Assert.DoesNotContain("[toast]", phone.Do("agent WorkTimePeriodicAgent"));
            }
        }
    }
}
