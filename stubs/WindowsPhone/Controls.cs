// Stands in for the phone's Silverlight controls (System.Windows.Controls, System.Windows.Input)
// and the phone toolkit's pickers and switch: each keeps the values and raises the events that
// the pages use.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;

namespace System.Windows.Input
{
    public class GestureEventArgs : RoutedEventArgs
    {
    }

    public class MouseButtonEventArgs : RoutedEventArgs
    {
    }

    public delegate void MouseButtonEventHandler(object sender, MouseButtonEventArgs e);
}

namespace System.Windows.Controls
{
    public class TextChangedEventArgs : RoutedEventArgs
    {
    }

    public delegate void TextChangedEventHandler(object sender, TextChangedEventArgs e);

    [ContentProperty("Children")]
    public class Panel : FrameworkElement
    {
        public Panel()
        {
            Children = new List<UIElement>();
        }

        public IList<UIElement> Children { get; private set; }

        internal override IEnumerable<FrameworkElement> LogicalChildren
        {
            get { return Children.OfType<FrameworkElement>(); }
        }
    }

    public class Grid : Panel
    {
    }

    public class StackPanel : Panel
    {
    }

    [ContentProperty("Child")]
    public class Border : FrameworkElement
    {
        public UIElement Child { get; set; }

        internal override IEnumerable<FrameworkElement> LogicalChildren
        {
            get { return Child is FrameworkElement ? new[] { (FrameworkElement)Child } : Enumerable.Empty<FrameworkElement>(); }
        }
    }

    public class TextBlock : FrameworkElement
    {
        public string Text { get; set; }
    }

    public class Image : FrameworkElement
    {
        public ImageSource Source { get; set; }
    }

    public class Control : FrameworkElement
    {
        public event RoutedEventHandler GotFocus;

        internal void Focus()
        {
            if (GotFocus != null)
                GotFocus(this, new RoutedEventArgs());
        }
    }

    public class TextBox : Control
    {
        string text = string.Empty;

        public string Text
        {
            get { return text; }
            set
            {
                text = value;
                if (TextChanged != null)
                    TextChanged(this, new TextChangedEventArgs());
            }
        }

        public event TextChangedEventHandler TextChanged;

        /// <summary>
        /// An empty body: no text is selected, unlike the phone's TextBox, which selects all of its
        /// text.
        /// </summary>
        public void SelectAll()
        {
        }
    }

    public class ProgressBar : Control
    {
        public double Value { get; set; }
        public double Maximum { get; set; }
        public bool IsIndeterminate { get; set; }
    }

    [ContentProperty("Content")]
    public class UserControl : Control
    {
        public FrameworkElement Content { get; set; }

        internal override IEnumerable<FrameworkElement> LogicalChildren
        {
            get { return Content != null ? new[] { Content } : Enumerable.Empty<FrameworkElement>(); }
        }
    }

    /// <summary>
    /// Shows ItemsSource when set, else Items; with an ItemTemplate each item gets its own
    /// elements, with the item as their data context, made again whenever the items change.
    /// </summary>
    [ContentProperty("Items")]
    public class ItemsControl : Control
    {
        IEnumerable itemsSource;
        DataTemplate itemTemplate;
        List<FrameworkElement> containers = new List<FrameworkElement>();

        public ItemsControl()
        {
            var items = new ObservableCollection<object>();
            items.CollectionChanged += OnItemsChanged;
            Items = items;
        }

        public IList<object> Items { get; private set; }
        public DataTemplate ItemTemplate
        {
            get { return itemTemplate; }
            set
            {
                itemTemplate = value;
                OnItemsChanged(this, null);
            }
        }

        public IEnumerable ItemsSource
        {
            get { return itemsSource; }
            set
            {
                // Items and ItemsSource may both hold entries here, with ItemsSource winning; the
                // platform's ItemsControl throws when ItemsSource is set while Items is not empty.
                if (itemsSource is INotifyCollectionChanged)
                    ((INotifyCollectionChanged)itemsSource).CollectionChanged -= OnItemsChanged;
                itemsSource = value;
                if (itemsSource is INotifyCollectionChanged)
                    ((INotifyCollectionChanged)itemsSource).CollectionChanged += OnItemsChanged;
                OnItemsChanged(this, null);
            }
        }

        internal IList<object> View
        {
            get { return itemsSource != null ? itemsSource.Cast<object>().ToList() : Items.ToList(); }
        }

        internal FrameworkElement ContainerAt(int index)
        {
            return ItemTemplate != null && index >= 0 && index < containers.Count ? containers[index] : null;
        }

        internal override IEnumerable<FrameworkElement> LogicalChildren
        {
            get { return containers; }
        }

        protected virtual void OnItemsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            containers = new List<FrameworkElement>();
            // Without a template no element is made for an item, so ContainerAt gives null; the
            // platform still wraps each item in a container that shows its text.
            if (ItemTemplate == null)
                return;
            foreach (object item in View)
            {
                var container = (FrameworkElement)ItemTemplate.LoadContent();
                container.Parent = this;
                container.DataContext = item;
                containers.Add(container);
            }
        }
    }

    public class ListBox : ItemsControl
    {
    }
}

namespace Microsoft.Phone.Controls
{
    public class DatePicker : Control
    {
        /// <summary>
        /// Starts as null here, shown as no date; the toolkit's DatePicker starts with the current
        /// date.
        /// </summary>
        public DateTime? Value { get; set; }
    }

    public class ToggleSwitch : Control
    {
        public bool? IsChecked { get; set; }
    }

    /// <summary>
    /// The selection always names one of the items while there are any.
    /// </summary>
    public class ListPicker : ItemsControl
    {
        int selectedIndex = -1;

        public int SelectedIndex
        {
            get { return selectedIndex; }
            set
            {
                if (value < -1 || value >= View.Count)
                    throw new ArgumentOutOfRangeException("SelectedIndex");
                selectedIndex = value;
            }
        }

        public object SelectedItem
        {
            get { return selectedIndex >= 0 ? View[selectedIndex] : null; }
            set
            {
                int index = View.IndexOf(value);
                if (index < 0)
                    throw new InvalidOperationException("SelectedItem must always be set to a valid value.");
                selectedIndex = index;
            }
        }

        protected override void OnItemsChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            base.OnItemsChanged(sender, e);
            if (selectedIndex < 0 && View.Count > 0)
                selectedIndex = 0;
        }
    }
}
