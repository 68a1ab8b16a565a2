/*
 * Defines the work-item record that LINQ to SQL maps to the WorkItem table, together with the
 * Status enum it carries. Every mapped property setter goes through SetProperty, which raises
 * PropertyChanging before the field changes and PropertyChanged after it. Those events let the
 * data context track edits and let bound UI refresh. Dates are kept as tick counts in Int64
 * columns.
 */
using System;
using System.ComponentModel;
using System.Data.Linq.Mapping;
using System.Windows;
using Microsoft.Phone.Scheduler;

namespace WorkTime
{
    /// <summary>
    /// Members take the default values 0 to 3. A new entity starts as NotStarted, and Working is
    /// the state the background agent reacts to.
    /// </summary>
    public enum Status {
        NotStarted,
        Working,
        Holding,
        Complete
    }

    [Table(Name = "WorkItem")]
    public class WorkItemEntity: INotifyPropertyChanged, INotifyPropertyChanging
    {
        public const string DefaultWorkItemName = "New work item";
        public const string DefaultSoundName = "Default";

        #region Properties

        private string _id;
        private string _name;
        private long _startDate;
        private long _checkInDateTicks = 0;
        private long _lastCheckOutDateTicks = 0;
        private long _dueDate;
        private long _estimatedTime;
        private long _spentTime;
        private Status _status;
        private bool _enableCheckOutToastReminder;
        private uint _breakAlarmIntervalInMinutes;
        private bool _createLiveTile;
        private string _soundName;

        #endregion

        /// <summary>
        /// The constructor writes the fields directly rather than through the setters, so no change
        /// events fire while an object is built. Each entity gets a fresh GUID string as its key,
        /// so two items with the default name still map to separate rows. The due date starts equal
        /// to the start date, which is the current local time in ticks (one tick is 100 ns). All
        /// counters, flags and the break interval start at zero or false.
        /// </summary>
        public WorkItemEntity() 
        {
            _id = Guid.NewGuid().ToString();
            _name = DefaultWorkItemName;
            _startDate = DateTime.Now.Ticks;
            _estimatedTime = 0;
            _dueDate = _startDate;
            _checkInDateTicks = 0;
            _lastCheckOutDateTicks = 0;
            _spentTime = 0;
            _status = Status.NotStarted;
            _createLiveTile = false;
            _breakAlarmIntervalInMinutes = 0;
            _enableCheckOutToastReminder = false;
            _soundName = DefaultSoundName;
        }

        #region Getters && Setters

        /// <summary>
        /// The primary key column is filled by the constructor with a GUID string.
        /// </summary>
        [Column(IsPrimaryKey = true)]
        public string ID
        {
            get { return _id; }
            set { SetProperty(@"ID", ref _id, value); }
        }

        /// <summary>
        /// The background agent uses Name as the toast text and as the escaped name query
        /// parameter, so the page opened from a toast finds the item by this value.
        /// </summary>
        [Column]
        public String Name 
        {
            get { return _name; }
            set { SetProperty(@"Name", ref _name, value); }
        }

        [Column]
        public Int64 StartDateTicks
        {
            get { return _startDate; }
            set { SetProperty(@"StartDateTicks", ref _startDate, value); }
        }

        [Column]
        public Int64 CheckInDateTicks
        {
            get { return _checkInDateTicks; }
            set { SetProperty(@"CheckInDateTicks", ref _checkInDateTicks, value); }
        }

        [Column]
        public Int64 LastCheckOutDateTicks
        {
            get { return _lastCheckOutDateTicks; }
            set { SetProperty(@"LastCheckOutDateTicks", ref _lastCheckOutDateTicks, value); }
        }

        [Column]
        public Int64 DueDateTicks
        {
            get { return _dueDate; }
            set { SetProperty(@"DueDateTicks", ref _dueDate, value); }
        }

        [Column]
        public Int64 EstimatedTimeTicks
        {
            get { return _estimatedTime; }
            set { SetProperty(@"EstimatedTimeTicks", ref _estimatedTime, value); }
        }

        [Column]
        public Int64 SpentTimeTicks
        {
            get { return _spentTime; }
            set { SetProperty(@"SpentTimeTicks", ref _spentTime, value); }
        }

        [Column]
        public Status Status 
        {
            get { return _status; }
            set { SetProperty(@"Status", ref _status, value); }
        }

        /// <summary>
        /// The agent shows a toast only when this flag is true and Status is Working.
        /// </summary>
        [Column]
        public bool EnableCheckOutToastReminder
        {
            get { return _enableCheckOutToastReminder; }
            set { SetProperty(@"EnableCheckOutToastReminder", ref _enableCheckOutToastReminder, value); }
        }

        [Column]
        public UInt32 BreakAlarmIntervalInMinutes
        {
            get { return _breakAlarmIntervalInMinutes; }
            set { SetProperty(@"BreakAlarmIntervalInMinutes", ref _breakAlarmIntervalInMinutes, value); }
        }

        [Column]
        public bool CreateLiveTile
        {
            get { return _createLiveTile; }
            set { SetProperty(@"CreateLiveTile", ref _createLiveTile, value); }
        }

        [Column]
        public String SoundName
        {
            get { return _soundName; }
            set { SetProperty("SoundName", ref _soundName, value); }
        }

        #endregion

        //// needed for binding notifications
        private void SetProperty<T>(string name, ref T property, T value)
        {
            // There is no equality check, so assigning an unchanged value still raises both
            // events. Each setter's name string must match its property's name, or listeners are
            // told about the wrong property.
            NotifyPropertyChanging(name);
            property = value;
            NotifyPropertyChanged(name);
        }

        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// The null check skips raising the event when nobody has subscribed.
        /// </summary>
        private void NotifyPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        #endregion

        #region INotifyPropertyChanging

        public event PropertyChangingEventHandler PropertyChanging;
        /// <summary>
        /// The changing event fires before the assignment, so a listener still sees the old value
        /// at that point.
        /// </summary>
        private void NotifyPropertyChanging(string propertyName)
        {
            if (PropertyChanging != null)
            {
                PropertyChanging(this, new PropertyChangingEventArgs(propertyName));
            }
        }

        #endregion
    }
}
