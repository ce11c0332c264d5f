// Stand-in for the Silverlight plug-in's part: starts an application as the plug-in does in a web
// page, pumps its dispatcher, delivers input and writes the screen as text.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Browser;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace System.Windows
{
    /// <summary>
    /// Only KeyDown is raised here, bubbling from the focused element until handled, while
    /// Silverlight raises KeyUp too on a real key press; Keyboard.Modifiers, read-only in
    /// Silverlight, is set for this one press and reset to None afterwards.
    /// </summary>
    public class PluginHost
    {
        Dispatcher dispatcher = new Dispatcher();

        public Application App { get; private set; }
        public UIElement Focused { get; set; }
        public FrameworkElement Root { get { return (FrameworkElement)App.RootVisual; } }
        public IList<ChildWindow> Windows { get { return ChildWindow.Open; } }
        UIElement Top { get { return (UIElement)Windows.LastOrDefault() ?? Root; } }

        /// <summary>Starts the application with the page's query string, lays out its root visual
        /// at the window's size, then raises Loaded.</summary>
        public static PluginHost Start(Func<Application> create, string query, double width, double height)
        {
            var host = new PluginHost();
            Deployment.Current = new Deployment { Dispatcher = host.dispatcher };
            SynchronizationContext.SetSynchronizationContext(new DispatcherSynchronizationContext(host.dispatcher));
            HtmlPage.Document = new HtmlDocument
            {
                QueryString = query.Split('&').Where(q => q.Contains('=')).Select(q => q.Split('=', 2))
                    .ToDictionary(q => q[0], q => Uri.UnescapeDataString(q[1]))
            };
            ChildWindow.Open.Clear();
            host.App = create();
            host.Run(() =>
            {
                host.App.RaiseStartup();
                var resized = new List<FrameworkElement>();
                host.Root.Layout(new Size(width, height), resized);
                resized.ForEach(e => e.RaiseSizeChanged());
                host.Root.RaiseLoaded();
            });
            return host;
        }

        /// <summary>Runs queued work and due timers until the condition holds, or, without one,
        /// until no work has come for 300 ms; false when the time limit comes first.</summary>
        public bool Pump(Func<bool> until = null, int milliseconds = 10000)
        {
            var end = DateTime.UtcNow.AddMilliseconds(milliseconds);
            var quiet = DateTime.UtcNow.AddMilliseconds(300);
            while (DateTime.UtcNow < end)
            {
                if (until != null && until())
                    return true;
                Action work = null;
                lock (dispatcher.Work)
                    if (dispatcher.Work.Count > 0)
                        work = dispatcher.Work.Dequeue();
                // Dispatcher work and due timers run only inside Pump, so timers and queued work
                // do not advance between calls, unlike the plug-in, whose dispatcher runs all the
                // time.
                var timer = work == null ? dispatcher.Timers.FirstOrDefault(t => t.Due <= DateTime.UtcNow) : null;
                if (work != null)
                {
                    Run(work);
                    quiet = DateTime.UtcNow.AddMilliseconds(300);
                }
                else if (timer != null)
                    Run(timer.Fire);
                else if (until == null && DateTime.UtcNow > quiet)
                    return true;
                else
                    Thread.Sleep(1);
            }
            return false;
        }

        /// <summary>Delivers a chord such as "Ctrl+Alt+E" to the focused element and its parents.</summary>
        public void Key(string chord)
        {
            var parts = chord.Split('+');
            var e = new KeyEventArgs { Key = Enum.Parse<Key>(parts.Last()) };
            Keyboard.Modifiers = parts.Take(parts.Length - 1).Aggregate(ModifierKeys.None, (m, p) => m | Enum.Parse<ModifierKeys>(p == "Ctrl" ? "Control" : p));
            Run(() =>
            {
                for (var x = Focused ?? Root; x != null && !e.Handled; x = x.Up)
                    x.Raise("KeyDown", e);
            });
            Keyboard.Modifiers = ModifierKeys.None;
        }

        /// <summary>Delivers down, up or move (bubbling up from the target), enter or leave.</summary>
        public void Mouse(string kind, UIElement target, Point at)
        {
            var button = kind == "down" || kind == "up";
            var name = button ? "MouseLeftButton" + (kind == "up" ? "Up" : "Down") : "Mouse" + char.ToUpper(kind[0]) + kind.Substring(1);
            var e = button ? new MouseButtonEventArgs { Position = at } : new MouseEventArgs { Position = at };
            Run(() =>
            {
                for (var x = target; x != null; x = kind == "enter" || kind == "leave" ? null : x.Up)
                    x.Raise(name, e);
            });
        }

        public void Drop(params string[] paths)
        {
            var e = new DragEventArgs { Data = new DataObject { Files = paths.Select(p => new FileInfo(p)).ToArray() } };
            Run(() => Root.Raise("Drop", e));
        }

        /// <summary>Clicks the enabled Button with this content, in the open windows first; false
        /// when there is none.</summary>
        public bool Click(string text)
        {
            // A real click needs a mouse press on a visible button that is not covered, but here
            // the button is found by its Content text, in any open window or the root, and OnClick
            // runs without mouse events or a Visibility check.
            var b = Windows.Reverse().Cast<UIElement>().Concat(new[] { Root }).SelectMany(All).OfType<Button>().FirstOrDefault(x => Equals(x.Content, text));
            if (b == null || !b.IsEnabled)
                return false;
            Run(b.OnClick);
            return true;
        }

        public void Type(string text)
        {
            All(Top).OfType<TextBox>().First().Text = text;
        }

        /// <summary>Selects an item of the top window's first list, or of another list.</summary>
        public void Select(int index, int list = 0)
        {
            var box = All(Top).OfType<ListBox>().ElementAt(list);
            box.SelectedItem = box.Items.ElementAt(index);
        }

        public string Screen()
        {
            var lines = new List<string>();
            Print(Root, lines);
            foreach (var w in Windows)
            {
                lines.Add("== window: " + w.Title);
                Print(w, lines);
            }
            return string.Join(Environment.NewLine, lines);
        }

        static IEnumerable<UIElement> All(UIElement e)
        {
            return new[] { e }.Concat(e.Kids.SelectMany(All));
        }

        static void Print(UIElement e, List<string> lines)
        {
            if (e.Visibility == Visibility.Collapsed)
                return;
            foreach (var g in ((FrameworkElement)e).Groups.Where(g => g.CurrentState != null))
                lines.Add(g.Name + ": " + g.CurrentState.Name);
            var b = e as Button;
            var list = e as ListBox;
            var view = e as ScrollViewer;
            var bitmap = e is Image ? ((Image)e).Source as WriteableBitmap : null;
            var line = b != null ? (b.IsEnabled ? "[" + b.Content + "]" : "(" + b.Content + ")")
                : e is TextBlock ? ((TextBlock)e).Text
                : e is TextBox ? "text: " + ((TextBox)e).Text
                : e is ProgressBar ? "progress: " + (((ProgressBar)e).IsIndeterminate ? "..." : ((ProgressBar)e).Value + "%")
                : bitmap != null ? "image " + bitmap.PixelWidth + "x" + bitmap.PixelHeight
                : view != null ? string.Format(Globalization.CultureInfo.InvariantCulture, "page {0:0}x{1:0} in {2:0}x{3:0} at {4:0},{5:0}", view.ExtentWidth, view.ExtentHeight, view.ViewportWidth, view.ViewportHeight, view.HorizontalOffset, view.VerticalOffset)
                : null;
            if (b != null && lines.Count > 0 && (lines[lines.Count - 1].EndsWith("]") || lines[lines.Count - 1].EndsWith(")")))
                lines[lines.Count - 1] += " " + line;
            else if (!string.IsNullOrEmpty(line))
                lines.Add(line);
            if (list != null)
                foreach (var item in e.Kids.Zip(list.Items, (k, i) => new { k, i }))
                {
                    var sub = new List<string>();
                    Print(item.k, sub);
                    lines.Add((Equals(item.i, list.SelectedItem) ? "* " : "  ") + string.Join(" ", sub));
                }
            else if (b == null)
                foreach (var k in e.Kids)
                    Print(k, lines);
        }

        void Run(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                App.Report(e is TargetInvocationException ? e.InnerException : e);
            }
        }
    }
}
