/*
 * Lists the stored work items and opens the WorkItem page for a chosen item or for a new one. On
 * every navigation to the page, the data context is replaced and all rows are copied into a new
 * ObservableCollection. That collection is assigned to WorkItems, whose setter raises
 * PropertyChanging and PropertyChanged so bindings reload. The page's choice reaches the WorkItem
 * page only through CommonData.CurrentWorkItemName, which is set just before navigating.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Phone.Controls;
using System.Collections.ObjectModel;
using System.Data.Linq;

namespace WorkTime
{
    public partial class MainPage : PhoneApplicationPage, INotifyPropertyChanged
    {
        private bool _newInstance;
        private WorkItemDataContext workItemDb;

        private ObservableCollection<WorkItemEntity> _workItems;

        /// <summary>
        /// The setter raises PropertyChanging before the field changes and PropertyChanged after
        /// it, so listeners see both sides of a swap.
        /// </summary>
        public ObservableCollection<WorkItemEntity> WorkItems
        {
            get { return _workItems; }
            set
            {
                NotifyPropertyChanging("WorkItems");
                _workItems = value;
                NotifyPropertyChanged("WorkItems");
            }
        }

        // Constructor
        public MainPage()
        {
            InitializeComponent();
            _newInstance = true;
            workItemDb = new WorkItemDataContext();
            // Binding against the page itself lets the XAML reach WorkItems by property name.
            DataContext = this;
        }

        protected override void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs e)
        {
            if (_newInstance)
            {
                _newInstance = false;
            }
            // A fresh context on each visit, so rows changed on WorkItem are read as stored, not
            // as this context last cached them.
            workItemDb.Dispose();
            workItemDb = new WorkItemDataContext();
            var items = from item in workItemDb.WorkItems
                       select item;
            // The query runs here, as the collection copies it, so the list is a snapshot for this
            // visit only.
            WorkItems = new ObservableCollection<WorkItemEntity>(items);
            base.OnNavigatedTo(e);
        }

        public event PropertyChangedEventHandler PropertyChanged;
        // Used to notify the page that a data context property changed
        private void NotifyPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public event PropertyChangingEventHandler PropertyChanging;
        // Used to notify the page that a data context property is about to change
        private void NotifyPropertyChanging(string propertyName)
        {
            if (PropertyChanging != null)
            {
                PropertyChanging(this, new PropertyChangingEventArgs(propertyName));
            }
        }

        private void TextBlock_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // The tapped block's text is used as the item name; the WorkItem page opens a stored
            // row only if this text equals a stored Name exactly.
            CommonData.CurrentWorkItemName = (sender as TextBlock).Text;
            NavigationService.Navigate(new Uri("/WorkItem.xaml", UriKind.Relative));

        }

        private void ApplicationBarIconButton_New_Click(object sender, EventArgs e)
        {
            // A null name makes the WorkItem page build a new, unsaved entity.
            CommonData.CurrentWorkItemName = null;
            NavigationService.Navigate(new Uri("/WorkItem.xaml", UriKind.Relative));
        }
    }
}
