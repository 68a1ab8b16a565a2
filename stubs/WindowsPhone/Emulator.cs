// Stands in for the phone itself: it holds the app, its tiles, scheduled actions and lock screen,
// starts the app as the phone does, prints the screen, and takes the user's commands, one a line.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Xml.Linq;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Scheduler;
using Microsoft.Phone.Shell;

namespace WindowsPhone
{
    public class Emulator
    {
        readonly Assembly app;
        readonly TextWriter screen;

        internal readonly Dictionary<string, ScheduledAction> Actions = new Dictionary<string, ScheduledAction>();
        internal readonly List<ShellTile> Tiles = new List<ShellTile>();
        internal bool LockScreenProvider;
        internal Uri LockScreenImage;
        internal PhoneApplicationFrame Frame;

        /// <summary>
        /// A phone with the app installed: its primary tile is on Start, and nothing runs yet.
        /// </summary>
        public Emulator(Assembly app, TextWriter screen)
        {
            this.app = app;
            this.screen = TextWriter.Synchronized(screen);
            Manifest = ReadResource(app, "Properties/WMAppManifest.xml");
            Dispatcher = new Dispatcher(OnUnhandledException);
            Tiles.Add(new ShellTile(new Uri("/", UriKind.Relative), new StandardTileData { Title = (string)Manifest.Element("App").Attribute("Title") }));
            Current = this;
        }

        public static Emulator Current { get; private set; }

        internal XElement Manifest { get; private set; }
        internal Dispatcher Dispatcher { get; private set; }

        /// <summary>
        /// The program: starts the app, then takes commands from standard input until exit. What
        /// the app writes to the console is its debug output and goes to standard error.
        /// </summary>
        public static void Start(Assembly app)
        {
            var phone = new Emulator(app, Console.Out);
            Console.SetOut(Console.Error);
            phone.Execute("open");
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "exit")
            {
                phone.Execute(line);
            }
            phone.Execute("exit");
        }

        internal static XElement ReadResource(Assembly assembly, string path)
        {
            using (Stream stream = assembly.GetManifestResourceStream(path))
            {
                if (stream == null)
                    throw new FileNotFoundException("Not in the app: " + path);
                return XElement.Load(stream);
            }
        }

        internal void Print(string format, params object[] args)
        {
            screen.WriteLine(args.Length == 0 ? format : string.Format(format, args));
        }

        /// <summary>
        /// Runs one command as the user would, then prints the screen.
        /// </summary>
        public void Execute(string line)
        {
            string[] words = line.Trim().Split(new[] { ' ' }, 2);
            string rest = words.Length > 1 ? words[1].Trim() : string.Empty;
            try
            {
                switch (words[0])
                {
                    case "":
                        return;
                    case "wait":
                        Thread.Sleep(TimeSpan.FromSeconds(double.Parse(rest, CultureInfo.InvariantCulture)));
                        break;
                    case "agent":
                        RunAgent(rest);
                        break;
                    case "start":
                        // Shows Start without deactivating the app: no Deactivated event is raised
                        // and the frame stays as it was, whereas on the phone the Start button
                        // deactivates the running app.
                        Dispatcher.Invoke(PrintStart);
                        return;
                    case "exit":
                        Dispatcher.Invoke(Close);
                        return;
                    default:
                        Dispatcher.Invoke(() => Command(words[0], rest));
                        break;
                }
            }
            catch (CommandException ex)
            {
                Print("[phone] {0}", ex.Message);
            }
            catch (Exception ex)
            {
                Dispatcher.Invoke(() => OnUnhandledException(ex));
            }
            Dispatcher.Settle();
            Dispatcher.Invoke(PrintScreen);
        }

        void Command(string command, string rest)
        {
            string name = rest.Split(' ')[0];
            string value = rest.Substring(name.Length).Trim();
            switch (command)
            {
                case "show":
                    break;
                case "tap":
                    Tap(rest);
                    break;
                case "type":
                    var textBox = (TextBox)Find(name);
                    textBox.Focus();
                    textBox.Text = value;
                    break;
                case "pick":
                    ((ListPicker)Find(name)).SelectedIndex = int.Parse(value);
                    break;
                case "toggle":
                    var toggle = (ToggleSwitch)Find(name);
                    toggle.IsChecked = !(toggle.IsChecked ?? false);
                    break;
                case "date":
                    ((DatePicker)Find(name)).Value = DateTime.ParseExact(value, "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
                    break;
                case "back":
                    if (Frame == null)
                        throw new CommandException("no app is running");
                    if (!Frame.GoBack())
                        Close();
                    break;
                case "open":
                    ShellTile tile = FindTile(rest);
                    Close();
                    Launch(tile.NavigationUri.ToString() == "/" ? new Uri("/" + (string)Manifest.Descendants("DefaultTask").First().Attribute("NavigationPage"), UriKind.Relative) : tile.NavigationUri);
                    break;
                default:
                    throw new CommandException("unknown command '" + command + "'");
            }
        }

        /// <summary>
        /// The tile with that title, the one pinned last where several have it; where none has it,
        /// the app's own name, or no name, opens the tile pinned last.
        /// </summary>
        ShellTile FindTile(string title)
        {
            var tiles = Tiles.AsEnumerable().Reverse().ToList();
            ShellTile tile = tiles.FirstOrDefault(t => t.Data.Title == title);
            if (tile == null && (title == string.Empty || title == (string)Manifest.Element("App").Attribute("Title")))
                tile = tiles.First();
            if (tile == null)
                throw new CommandException("no tile '" + title + "' on Start");
            return tile;
        }

        /// <summary>
        /// Starts the app as the phone does: App is made, Launching raised, and the root frame
        /// navigated to the page.
        /// </summary>
        void Launch(Uri page)
        {
            Type appType = app.GetTypes().First(t => t.IsSubclassOf(typeof(Application)));
            // Each launch makes a new App in this same process, so static state outlives a close;
            // on the phone a fresh launch starts a new process.
            Activator.CreateInstance(appType);
            PhoneApplicationService.Current.RaiseLaunching();
            Frame.Navigate(page);
        }

        void Close()
        {
            if (Frame == null)
                return;
            PhoneApplicationService.Current.RaiseClosing();
            // Closing only drops the frame here; on the phone the app's process ends after
            // Closing.
            Frame = null;
            Print("[phone] the app is closed");
        }

        void OnUnhandledException(Exception ex)
        {
            if (Frame != null && Application.Current.RaiseUnhandledException(ex))
                return;
            Print("[phone] unhandled exception, the app is closed: {0}", ex);
            Frame = null;
        }

        /// <summary>
        /// The phone's scheduler runs the manifest's agent for the scheduled task, on a thread of
        /// its own, for as long as the phone gives that kind of task.
        /// </summary>
        void RunAgent(string name)
        {
            // Agents run only when this command is given; the phone's scheduler picks the times
            // itself, running periodic tasks about every half hour and resource-intensive ones
            // only under conditions such as external power.
            var task = ScheduledActionService.Find(name) as ScheduledTask;
            if (task == null)
                throw new CommandException("no scheduled task '" + name + "'");
            XElement declared = Manifest.Descendants("BackgroundServiceAgent").First();
            Type type = Assembly.Load((string)declared.Attribute("Source")).GetType((string)declared.Attribute("Type"), true);
            var agent = (ScheduledTaskAgent)Activator.CreateInstance(type);
            TimeSpan allowed = task is PeriodicTask ? TimeSpan.FromSeconds(25) : TimeSpan.FromMinutes(10);
            bool completed = false;
            // The agent runs on a thread of the app's own process here; on the phone an agent runs
            // in a process of its own, apart from the app.
            var run = new Thread(() => completed = agent.Run(task, allowed)) { IsBackground = true };
            run.Start();
            // Join waits with no limit, so allowed is only passed to the agent and "out of time"
            // means Run gave false; the phone ends an agent that runs past its time.
            run.Join();
            Print("[agent] {0}: {1}", name, completed ? "completed" : "stopped, out of time");
        }

        void PrintStart()
        {
            Print("== Start ==");
            foreach (ShellTile tile in Tiles)
            {
                Print("tile \"{0}\" -> {1}{2}{3}", tile.Data.Title, tile.NavigationUri,
                    tile.Data.BackgroundImage != null ? ", image " + tile.Data.BackgroundImage : string.Empty,
                    tile.Data.BackContent != null ? ", back \"" + tile.Data.BackContent + "\"" : string.Empty);
            }
            foreach (ScheduledAction action in Actions.Values)
            {
                var alarm = action as Alarm;
                var reminder = action as Reminder;
                var task = action as ScheduledTask;
                if (alarm != null)
                    Print("alarm {0} at {1:yyyy-MM-dd HH:mm}: \"{2}\", sound {3}", alarm.Name, alarm.BeginTime, alarm.Content, alarm.Sound != null ? alarm.Sound.ToString() : "default");
                if (reminder != null)
                    Print("reminder {0} at {1:yyyy-MM-dd HH:mm}: {2}: \"{3}\" -> {4}", reminder.Name, reminder.BeginTime, reminder.Title, reminder.Content, reminder.NavigationUri);
                if (task != null)
                    Print("agent {0} ({1}) expires {2:yyyy-MM-dd HH:mm}", task.Name, task.GetType().Name, task.ExpirationTime);
            }
            if (LockScreenImage != null)
                Print("lock screen: {0}", LockScreenImage);
        }

        void PrintScreen()
        {
            if (Frame == null)
            {
                PrintStart();
                return;
            }
            PhoneApplicationPage page = Frame.Content;
            var text = new StringBuilder();
            text.AppendFormat("== {0} ==", page.Uri).AppendLine();
            Describe(page.Content, text, string.Empty);
            ProgressIndicator indicator = SystemTray.ProgressIndicator;
            if (indicator != null && indicator.IsVisible)
                text.AppendFormat("[tray] {0}", indicator.Text).AppendLine();
            ApplicationBar bar = page.ApplicationBar;
            if (bar != null && bar.IsVisible)
            {
                if (bar.Buttons.Count > 0)
                    text.AppendFormat("[bar] {0}", string.Join(" | ", bar.Buttons.Cast<ApplicationBarIconButton>().Select(b => b.Text + " (" + b.IconUri + ")" + (b.IsEnabled ? string.Empty : " disabled")))).AppendLine();
                if (bar.MenuItems.Count > 0)
                    text.AppendFormat("[menu] {0}", string.Join(" | ", bar.MenuItems.Cast<ApplicationBarMenuItem>().Select(m => m.Text))).AppendLine();
            }
            screen.Write(text.ToString());
        }

        static void Describe(FrameworkElement element, StringBuilder text, string indent)
        {
            if (element == null || element.Visibility == Visibility.Collapsed)
                return;
            string shown = Shows(element);
            string label = element.Name != null ? element.Name + ": " : string.Empty;
            if (shown != null)
                text.Append(indent).Append(label).AppendLine(shown);
            var list = element as ItemsControl;
            if (list != null && !(element is ListPicker))
            {
                text.Append(indent).Append(label).AppendLine("list");
                IList<object> items = list.View;
                for (int i = 0; i < items.Count; i++)
                {
                    FrameworkElement container = list.ContainerAt(i);
                    text.Append(indent).AppendFormat("  [{0}] ", i).AppendLine(container == null ? Convert.ToString(items[i]) : string.Empty);
                    Describe(container, text, indent + "      ");
                }
                return;
            }
            foreach (FrameworkElement child in element.LogicalChildren)
            {
                Describe(child, text, indent);
            }
        }

        static string Shows(FrameworkElement element)
        {
            var textBlock = element as TextBlock;
            var textBox = element as TextBox;
            var image = element as Image;
            var progress = element as ProgressBar;
            var date = element as DatePicker;
            var picker = element as ListPicker;
            var toggle = element as ToggleSwitch;
            if (textBlock != null)
                return textBlock.Text;
            if (textBox != null)
                return "[" + textBox.Text + "]";
            if (image != null)
                return "<image " + (image.Source != null ? image.Source.ToString() : "none") + ">";
            if (progress != null)
                return progress.IsIndeterminate ? "<progress ...>" : string.Format("<progress {0:0}/{1:0}>", progress.Value, progress.Maximum);
            if (date != null)
                return date.Value.HasValue ? date.Value.Value.ToString("yyyy-MM-dd HH:mm") : "<no date>";
            if (picker != null)
                return string.Format("< {0} > ({1} of {2})", picker.SelectedItem, picker.SelectedIndex, string.Join(", ", picker.View));
            if (toggle != null)
                return toggle.IsChecked == true ? "On" : "Off";
            return null;
        }

        static IEnumerable<FrameworkElement> Elements(FrameworkElement element, bool visibleOnly)
        {
            if (element == null || (visibleOnly && element.Visibility == Visibility.Collapsed))
                yield break;
            yield return element;
            foreach (FrameworkElement child in element.LogicalChildren)
            {
                foreach (FrameworkElement found in Elements(child, visibleOnly))
                    yield return found;
            }
        }

        FrameworkElement Find(string name)
        {
            if (Frame == null)
                throw new CommandException("no app is running");
            FrameworkElement found = Elements(Frame.Content, false).FirstOrDefault(e => e.Name == name);
            if (found == null)
                throw new CommandException("nothing named '" + name + "' on the page");
            return found;
        }

        /// <summary>
        /// Taps an application-bar button or menu item by its text, a list's entry by its
        /// position, or an element by its text or name; a tap reaches the element and those
        /// around it.
        /// </summary>
        void Tap(string target)
        {
            if (Frame == null)
                throw new CommandException("no app is running");
            PhoneApplicationPage page = Frame.Content;
            if (page.ApplicationBar != null)
            {
                var item = page.ApplicationBar.Buttons.Cast<ApplicationBarMenuItem>().Concat(page.ApplicationBar.MenuItems.Cast<ApplicationBarMenuItem>()).FirstOrDefault(i => i.Text == target);
                if (item != null)
                {
                    if (item.IsEnabled)
                        item.RaiseClick();
                    return;
                }
            }
            string[] words = target.Split(' ');
            int index;
            var list = Elements(page, true).FirstOrDefault(e => e.Name == words[0]) as ItemsControl;
            FrameworkElement element = list != null && words.Length == 2 && int.TryParse(words[1], out index)
                ? list.ContainerAt(index)
                : Elements(page, true).FirstOrDefault(e => e.Name == target || Shows(e) == target);
            if (element == null)
                throw new CommandException("nothing to tap for '" + target + "'");
            for (; element != null; element = element.Parent)
            {
                element.RaiseTap();
            }
        }

        class CommandException : Exception
        {
            public CommandException(string message) : base(message)
            {
            }
        }

        internal PhoneApplicationPage CreatePage(Uri uri)
        {
            string path = uri.OriginalString.Split('?')[0].TrimStart('/');
            XElement xaml = ReadResource(app, path);
            string className = (string)xaml.Attribute(XName.Get("Class", XamlLoader.X));
            return (PhoneApplicationPage)Activator.CreateInstance(app.GetType(className, true));
        }
    }
}
