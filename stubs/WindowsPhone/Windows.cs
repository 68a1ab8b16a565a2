// Stands in for the phone's Silverlight runtime (System.Windows): the application, the element
// tree with names, data context and bindings, and message boxes. There is no renderer: layout,
// styles and drawing are left out.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Threading;
using System.Xml.Linq;
using WindowsPhone;

namespace System.Windows.Markup
{
    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public sealed class ContentPropertyAttribute : Attribute
    {
        public ContentPropertyAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }
}

namespace System.Windows
{
    public enum Visibility
    {
        Visible,
        Collapsed
    }

    public enum MessageBoxButton
    {
        OK,
        OKCancel
    }

    public enum MessageBoxResult
    {
        None,
        OK,
        Cancel
    }

    public static class MessageBox
    {
        public static MessageBoxResult Show(string messageBoxText)
        {
            return Show(messageBoxText, string.Empty, MessageBoxButton.OK);
        }

        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button)
        {
            // On the phone, Show displays a modal box and returns the button the user pressed.
            // This stub prints the caption and text and returns OK at once, even for OKCancel.
            Emulator.Current.Print("[message] {0}\n{1}\n[OK]", caption, messageBoxText);
            return MessageBoxResult.OK;
        }
    }

    public class RoutedEventArgs : EventArgs
    {
    }

    public delegate void RoutedEventHandler(object sender, RoutedEventArgs e);

    public class ExceptionRoutedEventArgs : RoutedEventArgs
    {
    }

    public class ApplicationUnhandledExceptionEventArgs : EventArgs
    {
        public ApplicationUnhandledExceptionEventArgs(Exception ex)
        {
            ExceptionObject = ex;
        }

        public Exception ExceptionObject { get; private set; }
        public bool Handled { get; set; }
    }

    public class DependencyObject
    {
        /// <summary>
        /// As on the phone, elements belong to the UI thread and are made there only.
        /// </summary>
        public DependencyObject()
        {
            Dispatcher = Emulator.Current.Dispatcher;
            if (!Dispatcher.CheckAccess())
                throw new UnauthorizedAccessException("Invalid cross-thread access.");
        }

        public Dispatcher Dispatcher { get; private set; }
    }

    public class UIElement : DependencyObject
    {
        public Visibility Visibility { get; set; }

        public event EventHandler<GestureEventArgs> Tap;
        public event MouseButtonEventHandler MouseLeftButtonUp;

        internal void RaiseTap()
        {
            if (Tap != null)
                Tap(this, new GestureEventArgs());
            if (MouseLeftButtonUp != null)
                MouseLeftButtonUp(this, new MouseButtonEventArgs());
        }
    }

    public class FrameworkElement : UIElement
    {
        object dataContext;
        bool hasDataContext;
        INotifyPropertyChanged source;
        readonly List<KeyValuePair<PropertyInfo, string>> bindings = new List<KeyValuePair<PropertyInfo, string>>();
        internal readonly Dictionary<string, object> Names = new Dictionary<string, object>();

        public string Name { get; set; }
        public object Tag { get; set; }
        internal FrameworkElement Parent { get; set; }

        public event RoutedEventHandler Loaded;

        /// <summary>
        /// Inherited from the parent unless set here; setting it evaluates the bindings below.
        /// </summary>
        public object DataContext
        {
            get { return hasDataContext ? dataContext : Parent != null ? Parent.DataContext : null; }
            set
            {
                dataContext = value;
                hasDataContext = true;
                UpdateBindings();
            }
        }

        public object FindName(string name)
        {
            object found;
            for (var element = this; element != null; element = element.Parent)
            {
                if (element.Names.TryGetValue(name, out found))
                    return found;
            }
            return null;
        }

        internal virtual IEnumerable<FrameworkElement> LogicalChildren
        {
            get { return Enumerable.Empty<FrameworkElement>(); }
        }

        internal void RaiseLoaded()
        {
            if (Loaded != null)
                Loaded(this, new RoutedEventArgs());
        }

        internal void Bind(PropertyInfo property, string path)
        {
            bindings.Add(new KeyValuePair<PropertyInfo, string>(property, path));
        }

        internal void UpdateBindings()
        {
            object context = DataContext;
            if (source != null)
                source.PropertyChanged -= OnSourcePropertyChanged;
            source = bindings.Count > 0 ? context as INotifyPropertyChanged : null;
            if (source != null)
                source.PropertyChanged += OnSourcePropertyChanged;
            foreach (var binding in bindings)
            {
                object value = context;
                if (context != null && binding.Value.Length > 0)
                    value = context.GetType().GetProperty(binding.Value).GetValue(context);
                if (binding.Key.PropertyType == typeof(string) && value != null)
                    value = value.ToString();
                binding.Key.SetValue(this, value);
            }
            foreach (var child in LogicalChildren.ToList())
            {
                if (!child.hasDataContext)
                    child.UpdateBindings();
            }
        }

        void OnSourcePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (bindings.Any(b => b.Value == e.PropertyName))
                UpdateBindings();
        }
    }

    [ContentProperty("Content")]
    public class DataTemplate : DependencyObject
    {
        internal XElement Content;
        internal object Component;

        public DependencyObject LoadContent()
        {
            return (DependencyObject)XamlLoader.Build(Content, Component, null);
        }
    }

    public class Host
    {
        public Host()
        {
            Settings = new Settings();
        }

        public Settings Settings { get; private set; }
    }

    public class Settings
    {
        /// <summary>
        /// Setting this has no effect here. On the phone it shows the frame rate counters over the
        /// app.
        /// </summary>
        public bool EnableFrameRateCounter { get; set; }
    }

    public class Application
    {
        public Application()
        {
            Current = this;
            Host = new Host();
            ApplicationLifetimeObjects = new List<object>();
        }

        public static Application Current { get; private set; }

        public Host Host { get; private set; }
        public UIElement RootVisual { get; set; }
        public IList<object> ApplicationLifetimeObjects { get; private set; }

        public event EventHandler<ApplicationUnhandledExceptionEventArgs> UnhandledException;

        /// <summary>
        /// Builds the elements of the XAML file, embedded in the component's assembly, onto the
        /// component.
        /// </summary>
        public static void LoadComponent(object component, Uri resourceLocator)
        {
            string path = resourceLocator.OriginalString;
            path = path.Substring(path.IndexOf(";component/", StringComparison.Ordinal) + ";component/".Length);
            XamlLoader.Build(Emulator.ReadResource(component.GetType().Assembly, path), component, component);
        }

        internal bool RaiseUnhandledException(Exception ex)
        {
            var args = new ApplicationUnhandledExceptionEventArgs(ex);
            if (UnhandledException != null)
                UnhandledException(this, args);
            return args.Handled;
        }
    }
}
