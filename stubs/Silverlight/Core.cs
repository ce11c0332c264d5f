// Stand-in for the Silverlight runtime: dependency properties, elements, events, the application
// and the dispatcher, with plain behaviour and no rendering.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace System.Windows
{
    public delegate void PropertyChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e);

    public class DependencyPropertyChangedEventArgs : EventArgs { public object OldValue { get; internal set; } }

    public class PropertyMetadata
    {
        internal object Default;
        internal PropertyChangedCallback Changed;
        public PropertyMetadata(PropertyChangedCallback changed) : this(null, changed) { }
        public PropertyMetadata(object defaultValue, PropertyChangedCallback changed)
        {
            Default = defaultValue;
            Changed = changed;
        }
    }

    public class DependencyProperty
    {
        internal string Name;
        internal object Default;
        internal PropertyChangedCallback Changed;

        public static DependencyProperty Register(string name, Type propertyType, Type ownerType, PropertyMetadata typeMetadata)
        {
            var d = typeMetadata == null ? null : typeMetadata.Default;
            return new DependencyProperty { Name = name, Default = d ?? Xaml.Default(propertyType), Changed = typeMetadata == null ? null : typeMetadata.Changed };
        }
    }

    public class DependencyObject
    {
        Dictionary<DependencyProperty, object> values = new Dictionary<DependencyProperty, object>();
        internal event Action<string> Changed;

        public Dispatcher Dispatcher { get { return Deployment.Current.Dispatcher; } }

        public object GetValue(DependencyProperty dp)
        {
            object v;
            return values.TryGetValue(dp, out v) ? v : dp.Default;
        }

        /// <summary>
        /// Neither SetValue nor GetValue checks the calling thread; Silverlight throws
        /// UnauthorizedAccessException when a DependencyObject is used from a thread other than its
        /// dispatcher's.
        /// </summary>
        public void SetValue(DependencyProperty dp, object value)
        {
            var old = GetValue(dp);
            values[dp] = value;
            if (Equals(old, value))
                return;
            if (dp.Changed != null)
                dp.Changed(this, new DependencyPropertyChangedEventArgs { OldValue = old });
            if (Changed != null)
                Changed(dp.Name);
        }
    }

    public enum Visibility { Visible, Collapsed }

    public struct Point
    {
        public Point(double x, double y) : this() { X = x; Y = y; }
        public double X { get; set; }
        public double Y { get; set; }
    }

    public struct Size
    {
        public Size(double width, double height) : this() { Width = width; Height = height; }
        public double Width { get; set; }
        public double Height { get; set; }
    }

    public struct Rect
    {
        Point p;
        Size s;
        public Rect(Point location, Size size) { p = location; s = size; }
        public bool Contains(Point q)
        {
            return q.X >= p.X && q.Y >= p.Y && q.X <= p.X + s.Width && q.Y <= p.Y + s.Height;
        }
    }

    public class RoutedEventArgs : EventArgs { }

    public class SizeChangedEventArgs : RoutedEventArgs { }

    public class StartupEventArgs : EventArgs { }

    public class ApplicationUnhandledExceptionEventArgs : EventArgs
    {
        public Exception ExceptionObject { get; internal set; }
        public bool Handled { get; set; }
    }

    public static class DataFormats
    {
        public const string FileDrop = "FileDrop";
    }

    public interface IDataObject
    {
        object GetData(string format);
    }

    class DataObject : IDataObject
    {
        internal object Files;
        public object GetData(string format) { return format == DataFormats.FileDrop ? Files : null; }
    }

    public class DragEventArgs : RoutedEventArgs
    {
        public IDataObject Data { get; internal set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class TemplatePartAttribute : Attribute
    {
        public string Name { get; set; }
        public Type Type { get; set; }
    }

    public class UIElement : DependencyObject
    {
        internal UIElement Up;
        public event KeyEventHandler KeyDown;
        public event MouseButtonEventHandler MouseLeftButtonDown;
        public event MouseButtonEventHandler MouseLeftButtonUp;
        public event MouseEventHandler MouseMove;
        public event MouseEventHandler MouseEnter;
        public event MouseEventHandler MouseLeave;
        public event EventHandler<DragEventArgs> Drop;
        public bool AllowDrop { get; set; }
        public Visibility Visibility { get; set; }
        public Size RenderSize { get; internal set; }

        /// <summary>
        /// Gives an identity transform whose Transform returns the point unchanged; Silverlight
        /// maps between the two elements' coordinates.
        /// </summary>
        public GeneralTransform TransformToVisual(UIElement visual)
        {
            return new GeneralTransform();
        }

        internal virtual IEnumerable<UIElement> Kids { get { return Enumerable.Empty<UIElement>(); } }

        internal void Raise(string name, EventArgs e)
        {
            var d = name switch
            {
                "KeyDown" => (Delegate)KeyDown,
                "MouseLeftButtonDown" => MouseLeftButtonDown,
                "MouseLeftButtonUp" => MouseLeftButtonUp,
                "MouseMove" => MouseMove,
                "MouseEnter" => MouseEnter,
                "MouseLeave" => MouseLeave,
                _ => AllowDrop ? Drop : null
            };
            if (d != null)
                d.DynamicInvoke(this, e);
        }
    }

    public class FrameworkElement : UIElement
    {
        object dataContext;
        internal Dictionary<string, object> Names;
        internal List<VisualStateGroup> Groups = new List<VisualStateGroup>();
        internal List<Xaml.Bind> Bindings = new List<Xaml.Bind>();

        public FrameworkElement()
        {
            Width = Height = double.NaN;
            Resources = new ResourceDictionary();
        }

        public string Name { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public Cursor Cursor { get; set; }
        public ResourceDictionary Resources { get; set; }
        public DependencyObject Parent { get { return Up; } }
        public event EventHandler<RoutedEventArgs> Loaded;
        public event EventHandler<SizeChangedEventArgs> SizeChanged;

        public object DataContext
        {
            get { return dataContext ?? (Up is FrameworkElement ? ((FrameworkElement)Up).DataContext : null); }
            set
            {
                dataContext = value;
                Rebind();
            }
        }

        public object FindName(string name)
        {
            object o = null;
            for (UIElement e = this; e != null && o == null; e = e.Up)
                if (e is FrameworkElement && ((FrameworkElement)e).Names != null)
                    ((FrameworkElement)e).Names.TryGetValue(name, out o);
            return o;
        }

        internal void Rebind()
        {
            foreach (var b in Bindings)
                b.Update();
            foreach (var k in Kids.OfType<FrameworkElement>())
                k.Rebind();
        }

        internal void Adopt(object child)
        {
            var e = child as UIElement;
            if (e != null)
            {
                e.Up = this;
                if (e is FrameworkElement)
                    ((FrameworkElement)e).Rebind();
            }
        }

        internal void Layout(Size window, List<FrameworkElement> resized)
        {
            if (this is Control)
                ((Control)this).ApplyTemplate();
            // An element without an explicit Width or Height takes the whole window's size on that
            // axis, at any depth; Silverlight measures and arranges children within their parent
            // instead.
            var size = new Size(double.IsNaN(Width) ? window.Width : Width, double.IsNaN(Height) ? window.Height : Height);
            if (!size.Equals(RenderSize))
                resized.Add(this);
            RenderSize = size;
            foreach (var k in Kids.OfType<FrameworkElement>())
                k.Layout(window, resized);
        }

        internal void RaiseSizeChanged() { if (SizeChanged != null) SizeChanged(this, new SizeChangedEventArgs()); }

        internal void RaiseLoaded()
        {
            if (Loaded != null)
                Loaded(this, new RoutedEventArgs());
            foreach (var k in Kids.OfType<FrameworkElement>())
                k.RaiseLoaded();
        }
    }

    public class ResourceDictionary : Dictionary<object, object> { }

    [Markup.ContentProperty("Setters")]
    public class Style
    {
        public Style() { Setters = new List<Setter>(); }
        public Type TargetType { get; set; }
        public List<Setter> Setters { get; private set; }
    }

    public class Setter
    {
        public string Property { get; set; }
        public object Value { get; set; }
    }

    public class FrameworkTemplate
    {
        internal System.Xml.Linq.XElement Xml;

        internal FrameworkElement Build(FrameworkElement owner, Dictionary<string, object> names, object dataContext)
        {
            var e = (FrameworkElement)new Xaml(owner, names, owner).Create(Xml);
            if (dataContext != null)
                e.DataContext = dataContext;
            owner.Adopt(e);
            return e;
        }
    }

    public class DataTemplate : FrameworkTemplate { }

    public class ControlTemplate : FrameworkTemplate
    {
        public Type TargetType { get; set; }
    }

    [Markup.ContentProperty("States")]
    public class VisualStateGroup
    {
        public VisualStateGroup() { States = new List<VisualState>(); }
        public string Name { get; set; }
        public List<VisualState> States { get; private set; }
        public VisualState CurrentState { get; internal set; }
    }

    [Markup.ContentProperty("Storyboard")]
    public class VisualState
    {
        public string Name { get; set; }
        public Storyboard Storyboard { get; set; }
    }

    public class VisualStateManager
    {
        /// <summary>
        /// Only marks the first state of that name as current, searching the control, its template
        /// root and its content; unlike Silverlight, no storyboard runs, so entering a state
        /// changes no property.
        /// </summary>
        public static bool GoToState(Control control, string stateName, bool useTransitions)
        {
            var content = control is ContentControl ? ((ContentControl)control).Content as FrameworkElement : null;
            foreach (var g in new[] { control, control.Root, content }.Where(e => e != null).SelectMany(e => e.Groups))
                foreach (var s in g.States.Where(s => s.Name == stateName))
                {
                    g.CurrentState = s;
                    return true;
                }
            return false;
        }
    }

    public class Deployment
    {
        public static Deployment Current { get; internal set; }
        public Dispatcher Dispatcher { get; internal set; }
    }

    public class Application
    {
        public Application()
        {
            Current = this;
            Resources = new ResourceDictionary();
        }

        public static Application Current { get; private set; }
        public ResourceDictionary Resources { get; set; }
        public UIElement RootVisual { get; set; }
        public event EventHandler<StartupEventArgs> Startup;
        public event EventHandler Exit;
        public event EventHandler<ApplicationUnhandledExceptionEventArgs> UnhandledException;

        public static void LoadComponent(object component, Uri resourceLocator)
        {
            var parts = resourceLocator.OriginalString.TrimStart('/').Split(new[] { ";component/" }, StringSplitOptions.None);
            var root = Xaml.Resource(Reflection.Assembly.Load(parts[0]), parts[1]);
            var names = new Dictionary<string, object>();
            if (component is FrameworkElement)
                ((FrameworkElement)component).Names = names;
            new Xaml(component, names, null).Fill(component, root);
        }

        internal void RaiseStartup() { if (Startup != null) Startup(this, new StartupEventArgs()); }

        internal void Report(Exception e)
        {
            var args = new ApplicationUnhandledExceptionEventArgs { ExceptionObject = e };
            if (UnhandledException != null)
                UnhandledException(this, args);
            if (!args.Handled)
                Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e).Throw();
        }
    }
}

namespace System.Windows.Markup
{
    [AttributeUsage(AttributeTargets.Class)]
    public class ContentPropertyAttribute : Attribute
    {
        public ContentPropertyAttribute(string name) { Name = name; }
        public string Name { get; private set; }
    }
}

namespace System.Windows.Media
{
    public class GeneralTransform
    {
        public Point Transform(Point point) { return point; }
    }

    public abstract class ImageSource { }
}

namespace System.Windows.Media.Imaging
{
    public class WriteableBitmap : ImageSource
    {
        public WriteableBitmap(int pixelWidth, int pixelHeight)
        {
            PixelWidth = pixelWidth;
            PixelHeight = pixelHeight;
            Pixels = new int[pixelWidth * pixelHeight];
        }

        public int PixelWidth { get; private set; }
        public int PixelHeight { get; private set; }
        public int[] Pixels { get; private set; }
    }
}

namespace System.Windows.Media.Animation
{
    [Markup.ContentProperty("Children")]
    public class Storyboard
    {
        public Storyboard() { Children = new List<object>(); }
        public List<object> Children { get; private set; }
    }

    public class DoubleAnimation
    {
        public double To { get; set; }
    }
}

namespace System.Windows.Ink
{
    /// <summary>Nothing in the project draws ink; the type keeps the namespace that its files import.</summary>
    public class Stroke { }
}

namespace System.Windows.Input
{
    /// <summary>
    /// Only these keys exist, numbered from 0 in this order, so their numeric values differ from
    /// those of Silverlight's much larger Key enum.
    /// </summary>
    public enum Key { None, Space, Left, Up, Right, Down, A, E, O }

    [Flags]
    public enum ModifierKeys { None = 0, Alt = 1, Control = 2, Shift = 4 }

    public static class Keyboard
    {
        public static ModifierKeys Modifiers { get; internal set; }
    }

    public class Cursor { }

    public static class Cursors
    {
        public static readonly Cursor Arrow = new Cursor(), Hand = new Cursor();
    }

    public delegate void KeyEventHandler(object sender, KeyEventArgs e);
    public delegate void MouseEventHandler(object sender, MouseEventArgs e);
    public delegate void MouseButtonEventHandler(object sender, MouseButtonEventArgs e);

    public class KeyEventArgs : RoutedEventArgs
    {
        public Key Key { get; internal set; }
        public bool Handled { get; set; }
    }

    public class MouseEventArgs : RoutedEventArgs
    {
        internal Point Position;
        /// <summary>
        /// relativeTo is ignored and the stored position is returned; Silverlight gives the
        /// position relative to that element.
        /// </summary>
        public Point GetPosition(UIElement relativeTo) { return Position; }
    }

    public class MouseButtonEventArgs : MouseEventArgs
    {
        public bool Handled { get; set; }
    }
}

namespace System.Windows.Data
{
    public interface IValueConverter
    {
        object Convert(object value, Type targetType, object parameter, Globalization.CultureInfo culture);
        object ConvertBack(object value, Type targetType, object parameter, Globalization.CultureInfo culture);
    }
}

namespace System.ComponentModel
{
    public static class DesignerProperties
    {
        /// <summary>
        /// Fixed at false; Silverlight returns true inside a design tool.
        /// </summary>
        public static bool IsInDesignTool { get { return false; } }
    }
}

namespace System.Windows.Browser
{
    public static class HtmlPage
    {
        public static HtmlDocument Document { get; internal set; }
        public static HtmlWindow Window { get; } = new HtmlWindow();
    }

    public class HtmlDocument
    {
        public IDictionary<string, string> QueryString { get; internal set; }
    }

    public class HtmlWindow
    {
        /// <summary>Writes the script to standard error, where a browser's console would show it.</summary>
        public object Eval(string code)
        {
            // Always returns null, where Silverlight's Eval returns the script's result.
            Console.Error.WriteLine(code);
            return null;
        }
    }
}

namespace System.Windows.Threading
{
    public class Dispatcher
    {
        internal readonly Queue<Action> Work = new Queue<Action>();
        internal readonly List<DispatcherTimer> Timers = new List<DispatcherTimer>();

        /// <summary>
        /// Only queues the action under a lock; nothing in this class runs it, unlike Silverlight,
        /// whose UI thread runs it on its own.
        /// </summary>
        public void BeginInvoke(Action a)
        {
            lock (Work)
                Work.Enqueue(a);
        }
    }

    /// <summary>Runs posted callbacks on the UI thread, as the dispatcher's work.</summary>
    class DispatcherSynchronizationContext : System.Threading.SynchronizationContext
    {
        Dispatcher dispatcher;
        internal DispatcherSynchronizationContext(Dispatcher dispatcher) { this.dispatcher = dispatcher; }
        public override void Post(System.Threading.SendOrPostCallback d, object state) { dispatcher.BeginInvoke(() => d(state)); }
    }

    public class DispatcherTimer
    {
        Dispatcher dispatcher = Deployment.Current.Dispatcher;
        internal DateTime Due;
        public TimeSpan Interval { get; set; }
        public event EventHandler Tick;

        public void Start()
        {
            Due = DateTime.UtcNow + Interval;
            if (!dispatcher.Timers.Contains(this))
                dispatcher.Timers.Add(this);
        }

        public void Stop() { dispatcher.Timers.Remove(this); }

        internal void Fire()
        {
            Due = DateTime.UtcNow + Interval;
            if (Tick != null)
                Tick(this, EventArgs.Empty);
        }
    }
}
