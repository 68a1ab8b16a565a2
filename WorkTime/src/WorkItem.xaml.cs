/*
 * Edits one work item and times the work done on it. On arrival, the item's name comes from the
 * "name" query string or from CommonData; the row with that name is loaded, or a new entity is
 * made, and the controls are filled from it. Leaving the page copies the controls back into the
 * entity, inserts it if no row has its ID, submits, and then rebuilds that item's break alarms,
 * due-time reminder and Start tile. Check-in and check-out switch between Working and Holding, and
 * a one-second timer redraws the running total while the item is Working.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using System.Windows.Navigation;
using System.Data.Linq;
using Microsoft.Phone.Scheduler;

namespace WorkTime
{
    public partial class WorkItem : PhoneApplicationPage
    {
        /// <summary>
        /// Mirrors whether the options panel is shown. It starts from the XAML's own visibility so
        /// the first toggle flips it the right way.
        /// </summary>
        private bool _moreOptionView;
        private WorkItemEntity _workItem;
        private WorkItemDataContext _workItemDb;
        /// <summary>
        /// Runs only while the item is Working; each tick redraws the spent time.
        /// </summary>
        private DispatcherTimer _spentTimeTimer;

        // Constructor
        public WorkItem()
        {
            InitializeComponent();
            _moreOptionView = pnlWorkItemOptions.Visibility == System.Windows.Visibility.Visible;
            _workItemDb = new WorkItemDataContext();
            _spentTimeTimer = new DispatcherTimer();
            _spentTimeTimer.Interval = new TimeSpan(0, 0, 1);
            _spentTimeTimer.Tick += new EventHandler(_spentTimeTimer_Tick);
        }

        void _spentTimeTimer_Tick(object sender, EventArgs e)
        {
            FillSpentTime();
        }

        protected override void OnNavigatingFrom(System.Windows.Navigation.NavigatingCancelEventArgs e)
        {
            // Every way off the page saves, Back included; SaveWorkItem itself skips an item still
            // carrying the default name.
            SaveWorkItem();
            // The running total stops counting off the page; FillSpentTime starts it again on
            // return.
            _spentTimeTimer.Stop();
            base.OnNavigatingFrom(e);
        }

        protected override void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs e)
        {
            string name = null;
            // TryGetValue leaves name null when the URI has no "name" key, such as when MainPage
            // navigates here.
            NavigationContext.QueryString.TryGetValue("name", out name);
            // A name from the query string wins over whatever CommonData held.
            if (name != null)
                CommonData.CurrentWorkItemName = name;
            InstantiateWorkItem();
            FillUxValues();
            base.OnNavigatedTo(e);
        }

        private void ApplicationBarIconButton_More_Click(object sender, EventArgs e)
        {
            ApplicationBarIconButton btn = sender as ApplicationBarIconButton;
            // The flag, the panel's visibility and the button label change together, so the label
            // names the next action.
            _moreOptionView = !_moreOptionView;
            pnlWorkItemOptions.Visibility = _moreOptionView ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            btn.Text = _moreOptionView ? "less" : "more";
        }

        private void ApplicationBarIconButton_CheckInOut_Click(object sender, EventArgs e)
        {
            if (_workItem.Status == Status.Working) {
                _workItem.Status = Status.Holding;
                // At check-out the session is added to the total; checked in 45 minutes ago adds
                // 45×60×10,000,000 = 27,000,000,000 ticks.
                _workItem.SpentTimeTicks += System.DateTime.Now.Ticks
                    - _workItem.CheckInDateTicks;
                _workItem.LastCheckOutDateTicks = System.DateTime.Now.Ticks;
                _spentTimeTimer.Stop();
            }
            else {
                // Any status other than Working checks in; the new check-in time means the next
                // check-out counts only from now.
                _workItem.Status = Status.Working;
                _workItem.CheckInDateTicks = System.DateTime.Now.Ticks;
                _spentTimeTimer.Start();
            }
            // These changes stay in memory until the page is left and SaveWorkItem stores them.
            tbxSpentTime.Text = new TimeSpan(_workItem.SpentTimeTicks).ToString();
            // The Status value doubles as the picker index, so the picker's item order must match
            // the enum's numbers.
            lpkStatus.SelectedIndex = (int)_workItem.Status;
            SetCheckInOutButton();
        }

        private void SaveWorkItem()
        {
            // if it's new page and user don't give a name for the item, don't save it.
            if (tbxWorkItemName.Text != WorkItemEntity.DefaultWorkItemName)
            {
                _workItem.Name = tbxWorkItemName.Text;
                // An empty date picker is stored as 0 ticks, which FillUxValues shows again as
                // DateTime.MinValue.
                _workItem.StartDateTicks = dtpStartDate.Value != null ? dtpStartDate.Value.Value.Ticks : 0;
                _workItem.DueDateTicks = dtpDueDate.Value != null ? dtpDueDate.Value.Value.Ticks : 0;
                // Hours may have a fraction, such as "2.5"; text that is no number keeps the
                // estimate as it was.
                double hours;
                // Blank text gives 0, and "2.5" gives TimeSpan.FromHours(2.5).Ticks =
                // 90,000,000,000.
                _workItem.EstimatedTimeTicks = string.IsNullOrWhiteSpace(tbxEstimateTime.Text) ? 0 : double.TryParse(tbxEstimateTime.Text, out hours) ? TimeSpan.FromHours(hours).Ticks : _workItem.EstimatedTimeTicks;
                _workItem.Status = (Status)(lpkStatus.SelectedIndex);
                // Each picker step is 30 minutes, so index 2 stores 60 and index 0 stores 0, which
                // HandleBreakAlarm treats as no alarm.
                _workItem.BreakAlarmIntervalInMinutes = (uint)(lpkBreakAlarm.SelectedIndex * 30);
                _workItem.CreateLiveTile = tglCreateLiveTile.IsChecked != null ? (bool)tglCreateLiveTile.IsChecked : false;
                _workItem.EnableCheckOutToastReminder = tglCheckOutToastReminder.IsChecked != null ? (bool)tglCheckOutToastReminder.IsChecked : false;
                // The sound is stored as the item's text and restored by assigning that value back
                // as SelectedItem.
                _workItem.SoundName = lpkBreakAlarmSound.SelectedItem.ToString();
                // An item is new until a row with its ID is stored, whatever name it was opened
                // with.
                if (IsNewItem())
                {
                    // Only the first save inserts; later saves change the entity this context
                    // already tracks, and SubmitChanges writes those changes.
                    _workItemDb.WorkItems.InsertOnSubmit(_workItem);
                }
                _workItemDb.SubmitChanges();
                // some addiont service
                HandleBreakAlarm();
                HandleDueTimeReminder();
                HandleTileCreationOption();
                // After a rename, CommonData follows the new name, so the next visit loads this
                // same row.
                CommonData.CurrentWorkItemName = _workItem.Name;
            }            
        }

        private void FillUxValues()
        {
            tbxWorkItemName.Text = _workItem.Name;
            // The information panel stays hidden while the name is still the default, as
            // tbxWorkItemName_TextChanged does during typing.
            pnlWorkItemInformation.Visibility = _workItem.Name == WorkItemEntity.DefaultWorkItemName ? 
                System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            // Zero ticks, the value for an unset date, shows as DateTime.MinValue.
            dtpStartDate.Value = new DateTime(_workItem.StartDateTicks);
            dtpDueDate.Value = new DateTime(_workItem.DueDateTicks);
            // This is the reverse of the save step: 90,000,000,000 ticks is shown as "2.5".
            tbxEstimateTime.Text = new TimeSpan(_workItem.EstimatedTimeTicks).TotalHours.ToString();
            lpkStatus.SelectedIndex = (int)_workItem.Status;
            tglCheckOutToastReminder.IsChecked = _workItem.EnableCheckOutToastReminder;
            // This is the reverse of the save step: 60 minutes becomes index 2.
            lpkBreakAlarm.SelectedIndex = (int)_workItem.BreakAlarmIntervalInMinutes / 30;
            tglCreateLiveTile.IsChecked = _workItem.CreateLiveTile;
            // The last check-in time is shown even while the item is Holding.
            tbxCheckInTime.Text = new DateTime(_workItem.CheckInDateTicks).ToString();
            lpkBreakAlarmSound.SelectedItem = _workItem.SoundName;
            SetCheckInOutButton();
            // FillSpentTime also starts or stops the timer by status, so a Working item keeps
            // counting when the page is reopened.
            FillSpentTime();
        }

        private void InstantiateWorkItem()
        {
            // A null or empty name, as set by MainPage's new button, means a new item.
            if (string.IsNullOrEmpty(CommonData.CurrentWorkItemName))
            {
                _workItem = new WorkItemEntity();
            }
            else
            {
                // The lookup is by Name; if two rows share a name, the first one returned is
                // opened.
                var items = from item in _workItemDb.WorkItems
                            where item.Name == CommonData.CurrentWorkItemName
                            select item;
                // An unknown name falls back to a new entity, which IsNewItem then sees as not
                // stored, so it is inserted on save.
                _workItem = items.Count() > 0 ? items.First() :
                    new WorkItemEntity();
            }
        }

        private bool IsNewItem()
        {
            // The check is a query against the stored table, so an entity that was only
            // constructed is not found.
            return !_workItemDb.WorkItems.Any(item => item.ID == _workItem.ID);
        }

        private void SetCheckInOutButton()
        {
            // The check button is found by either of its two labels, so it is relabelled in any
            // state and the more/less button is left alone.
            foreach (ApplicationBarIconButton btn in ApplicationBar.Buttons) {
                if (btn.Text == "check-out" || btn.Text == "check-in") {
                    // While Working, the button offers check-out with a pause icon; otherwise it
                    // offers check-in with a play icon.
                    btn.Text = _workItem.Status == Status.Working ?
                        "check-out" : "check-in";
                    btn.IconUri = new Uri(_workItem.Status == Status.Working ?
                        "Content/Images/pause.png" : "Content/Images/play.png", UriKind.Relative);
                }
            }
        }

        private void HandleDueTimeReminder()
        {
            // Each item's reminder is named by its ID, so saving one item leaves the others'.
            string reminderName = "DueTimeReminder" + _workItem.ID;
            // The reminder is only scheduled when the due date is more than 8 hours away, and it
            // fires 8 hours before it.
            TimeSpan oneWorkingDay = new TimeSpan(8, 0, 0);
            // schedule remind 1 working day (8 hours) before the due time
            if (_workItem.DueDateTicks > DateTime.Now.Ticks + oneWorkingDay.Ticks) {
                Reminder reminder = new Reminder(reminderName);
                // A due time of 18:00 gives a reminder at 10:00; the 8-hour test above keeps this
                // time in the future.
                reminder.BeginTime = new DateTime(_workItem.DueDateTicks) - oneWorkingDay;
                reminder.Content = "Due time for work: " + _workItem.Name;
                // Tapping the reminder opens this page with the item's name in the query string.
                reminder.NavigationUri = PageUri;
                reminder.Title = "Due Time Reminder";
                // Add would fail for a name that is already scheduled, so an existing reminder is
                // replaced instead.
                if (ScheduledActionService.Find(reminderName) != null) {
                    ScheduledActionService.Replace(reminder);
                }
                else {
                    ScheduledActionService.Add(reminder);
                }
            }
            else if (ScheduledActionService.Find(reminderName) != null) {
                // A due date that is cleared or now within 8 hours drops any earlier reminder.
                ScheduledActionService.Remove(reminderName);
            }
        }

        private void HandleBreakAlarm()
        {
            // Only this item's alarms, named by its ID, are cleared on save, so another item's
            // break alarms stay.
            var oldAlarms = ScheduledActionService.GetActions<Alarm>();
            foreach (Alarm al in oldAlarms) {
                // Break alarms are named "WorkBreakAlarm" followed by the ID and a count from 0 to
                // 3.
                if (al.Name.StartsWith("WorkBreakAlarm" + _workItem.ID))
                    ScheduledActionService.Remove(al.Name);
            }
            // New alarms are set only for a Working item with a nonzero interval; otherwise the
            // old ones are just cleared.
            if (_workItem.BreakAlarmIntervalInMinutes > 0 && _workItem.Status == Status.Working) {
                // Four alarms fall at one to four intervals from now; a 30-minute interval gives
                // alarms at +30, +60, +90 and +120 minutes.
                for (int count = 0; count<4; ++count)  {
                    Alarm alarm = new Alarm("WorkBreakAlarm" + _workItem.ID + count);
                    alarm.BeginTime = DateTime.Now + new TimeSpan(0, (int)_workItem.BreakAlarmIntervalInMinutes * (count + 1), 0);
                    alarm.Content = "Stand up and have a rest";
                    // The sound is read from the picker as it is now: index 1 or 2 selects a file,
                    // and any other index leaves the alarm's default sound.
                    switch (lpkBreakAlarmSound.SelectedIndex)
                    {
                        case 1:
                            alarm.Sound = new Uri("content/sounds/Ring02.wma", UriKind.Relative);
                            break;
                        case 2:
                            alarm.Sound = new Uri("content/sounds/Ring04.wma", UriKind.Relative);
                            break;
                        default:
                            break;

                    }
                    ScheduledActionService.Add(alarm);
                }
            }
        }

        private void tbxWorkItemName_TextChanged(object sender, TextChangedEventArgs e)
        {
            pnlWorkItemInformation.Visibility = tbxWorkItemName.Text == WorkItemEntity.DefaultWorkItemName ? 
                Visibility.Collapsed : Visibility.Visible;
        }

        private void tbxWorkItemName_GotFocus(object sender, RoutedEventArgs e)
        {
            tbxWorkItemName.SelectAll();
        }

        private void HandleTileCreationOption()
        {
            // The tile for this item is the one whose NavigationUri text equals PageUri, which
            // carries the item's escaped name.
            ShellTile theTile = null;
            // Loop through the collection
            foreach (ShellTile tile in ShellTile.ActiveTiles) {
                // If it's the one we created...
                if (tile.NavigationUri.ToString() == PageUri.ToString()) {
                    theTile = tile;
                    break;
                }
            }
            if (_workItem.CreateLiveTile) {
                // The front of the tile shows the name and the back shows the status as the enum's
                // text.
                StandardTileData tileData = new StandardTileData {
                    Title = _workItem.Name,
                    BackContent = _workItem.Status.ToString()
                };

                if (theTile == null) {
                    ShellTile.Create(PageUri, tileData);
                }
                else {

                    theTile.Update(tileData);
                }
            }
            else {
                // Switching the option off deletes the matching tile if one exists.
                if (theTile != null) {
                    theTile.Delete();
                }
            }
        }

        private void FillSpentTime()
        {
            // While Working, the display is the stored total plus the time since check-in; 1 hour
            // stored plus 15 minutes gives 01:15:00.
            if (_workItem.Status == Status.Working) {
                tbxSpentTime.Text = new TimeSpan(_workItem.SpentTimeTicks
                    + System.DateTime.Now.Ticks - _workItem.CheckInDateTicks).ToString();
                _spentTimeTimer.Start();
            }
            else {
                // When not Working, only the stored total is shown and the timer stops.
                tbxSpentTime.Text = new TimeSpan(_workItem.SpentTimeTicks).ToString();
                _spentTimeTimer.Stop();
            }
        }

        /// <summary>
        /// The same URI is the reminder's link, the created tile's target and the key used to find
        /// that tile.
        /// </summary>
        private Uri PageUri
        {
            get
            {
                // The name is escaped, so characters such as & or # stay part of it.
                return new Uri("/WorkItem.xaml?name=" + Uri.EscapeDataString(_workItem.Name), UriKind.Relative);
            }
        }
    }
}
