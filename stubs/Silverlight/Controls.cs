// Stand-in for Silverlight's controls: plain state and behaviour, no rendering.
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Windows.Input;
using System.Windows.Media;

namespace System.Windows.Controls
{
    public class Control : FrameworkElement
    {
        Dictionary<string, object> templateNames = new Dictionary<string, object>();
        static Dictionary<Reflection.Assembly, ResourceDictionary> themes = new Dictionary<Reflection.Assembly, ResourceDictionary>();
        internal FrameworkElement Root;

        public Control() { IsEnabled = true; }

        public object DefaultStyleKey { get; set; }
        public ControlTemplate Template { get; set; }
        public bool IsEnabled { get; set; }

        public virtual void OnApplyTemplate() { }

        protected DependencyObject GetTemplateChild(string childName)
        {
            object o;
            return templateNames.TryGetValue(childName, out o) ? o as DependencyObject : null;
        }

        internal override IEnumerable<UIElement> Kids { get { return Root == null ? base.Kids : new[] { Root }; } }

        internal void ApplyTemplate()
        {
            var key = DefaultStyleKey as Type;
            if (Template == null && key != null)
            {
                ResourceDictionary theme;
                if (!themes.TryGetValue(key.Assembly, out theme))
                {
                    themes[key.Assembly] = theme = new ResourceDictionary();
                    new Xaml(null, null, null).Fill(theme, Xaml.Resource(key.Assembly, "Themes/generic.xaml"));
                }
                object style;
                if (theme.TryGetValue(key, out style))
                    Template = ((Style)style).Setters.Where(s => s.Property == "Template").Select(s => s.Value as ControlTemplate).FirstOrDefault();
            }
            if (Root == null && Template != null)
            {
                Root = Template.Build(this, templateNames, null);
                OnApplyTemplate();
            }
        }
    }

    [Markup.ContentProperty("Content")]
    public class ContentControl : Control
    {
        object content;

        public object Content
        {
            get { return content; }
            set
            {
                content = value;
                Adopt(value);
            }
        }

        internal override IEnumerable<UIElement> Kids { get { return content is UIElement ? new[] { (UIElement)content } : base.Kids; } }
    }

    public class UserControl : ContentControl { }

    public class ChildWindow : ContentControl
    {
        internal static readonly List<ChildWindow> Open = new List<ChildWindow>();
        bool? dialogResult;

        public object Title { get; set; }
        public event EventHandler Closed;

        public bool? DialogResult
        {
            get { return dialogResult; }
            set
            {
                dialogResult = value;
                Close();
            }
        }

        /// <summary>
        /// Only records the window as open; Silverlight also displays it as a modal overlay.
        /// </summary>
        public void Show() { Open.Add(this); }

        public void Close()
        {
            if (Open.Remove(this) && Closed != null)
                Closed(this, EventArgs.Empty);
        }
    }

    public class UIElementCollection : Collection<UIElement>
    {
        FrameworkElement owner;
        internal UIElementCollection(FrameworkElement owner) { this.owner = owner; }

        /// <summary>
        /// Adding only sets the child's parent: a child that already has one is taken over, where
        /// Silverlight throws, and removing a child leaves its parent set, where Silverlight clears
        /// it.
        /// </summary>
        protected override void InsertItem(int index, UIElement item)
        {
            base.InsertItem(index, item);
            owner.Adopt(item);
        }
    }

    [Markup.ContentProperty("Children")]
    public class Panel : FrameworkElement
    {
        public Panel() { Children = new UIElementCollection(this); }
        public UIElementCollection Children { get; private set; }
        internal override IEnumerable<UIElement> Kids { get { return Children; } }
    }

    public class Grid : Panel { }

    public class StackPanel : Panel { }

    public class Button : ContentControl
    {
        ICommand command;
        public event EventHandler<RoutedEventArgs> Click;

        public ICommand Command
        {
            get { return command; }
            set
            {
                if (command != null)
                    command.CanExecuteChanged -= Update;
                command = value;
                if (command != null)
                    command.CanExecuteChanged += Update;
                Update(null, null);
            }
        }

        void Update(object sender, EventArgs e) { IsEnabled = command == null || command.CanExecute(null); }

        internal void OnClick()
        {
            if (Click != null)
                Click(this, new RoutedEventArgs());
            if (command != null && command.CanExecute(null))
                command.Execute(null);
        }
    }

    public class TextBlock : FrameworkElement
    {
        public string Text { get; set; }
    }

    public class TextBox : Control
    {
        public string Text { get; set; }
    }

    public class Image : FrameworkElement
    {
        public ImageSource Source { get; set; }
    }

    public class ProgressBar : Control
    {
        public double Value { get; set; }
        public bool IsIndeterminate { get; set; }
    }

    public class ListBox : Control
    {
        IEnumerable source;
        object selected;
        List<UIElement> items = new List<UIElement>();

        public DataTemplate ItemTemplate { get; set; }

        public IEnumerable ItemsSource
        {
            get { return source; }
            set
            {
                if (source is INotifyCollectionChanged)
                    ((INotifyCollectionChanged)source).CollectionChanged -= Refresh;
                source = value;
                if (source is INotifyCollectionChanged)
                    ((INotifyCollectionChanged)source).CollectionChanged += Refresh;
                Refresh(null, null);
            }
        }

        public object SelectedItem
        {
            get { return selected; }
            set
            {
                if (value == null || Items.Contains(value))
                    selected = value;
            }
        }

        internal IEnumerable<object> Items { get { return source == null ? Enumerable.Empty<object>() : source.Cast<object>(); } }

        internal override IEnumerable<UIElement> Kids { get { return items; } }

        void Refresh(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (!Items.Contains(selected))
                selected = null;
            items = Items.Select(i => ItemTemplate == null ? new TextBlock { Text = i.ToString() } : (UIElement)ItemTemplate.Build(this, new Dictionary<string, object>(), i)).ToList();
        }
    }

    public class ScrollViewer : ContentControl
    {
        public double ViewportWidth { get { return RenderSize.Width; } }
        public double ViewportHeight { get { return RenderSize.Height; } }
        public double HorizontalOffset { get; private set; }
        public double VerticalOffset { get; private set; }
        /// <summary>
        /// Extent is the content's explicit Width or Height, or 0 when unset; Silverlight measures
        /// the content instead, so unsized content scrolls there but clamps every offset to 0 here.
        /// </summary>
        public double ExtentWidth { get { return Extent(e => e.Width); } }
        public double ExtentHeight { get { return Extent(e => e.Height); } }

        double Extent(Func<FrameworkElement, double> size)
        {
            var e = Content as FrameworkElement;
            return e == null || double.IsNaN(size(e)) ? 0 : size(e);
        }

        public void ScrollToHorizontalOffset(double offset)
        {
            HorizontalOffset = Math.Max(0, Math.Min(offset, ExtentWidth - ViewportWidth));
        }

        public void ScrollToVerticalOffset(double offset)
        {
            VerticalOffset = Math.Max(0, Math.Min(offset, ExtentHeight - ViewportHeight));
        }
    }

    public class OpenFileDialog
    {
        public FileInfo File { get; private set; }

        /// <summary>Asks for a path on the console; an empty answer or the end of input cancels.</summary>
        public bool? ShowDialog()
        {
            var path = Ask("Open file: ");
            File = path == null ? null : new FileInfo(path);
            return path != null;
        }

        internal static string Ask(string prompt)
        {
            Console.Write(prompt);
            var path = Console.ReadLine();
            Console.WriteLine(path);
            return string.IsNullOrEmpty(path) ? null : path;
        }
    }

    public class SaveFileDialog
    {
        string path;
        public string Filter { get; set; }

        /// <summary>
        /// Asks for the path on the console instead of showing a dialog; Filter only appears in the
        /// prompt and does not limit the answer.
        /// </summary>
        public bool? ShowDialog()
        {
            path = OpenFileDialog.Ask("Save as (" + Filter + "): ");
            return path != null;
        }

        public Stream OpenFile() { return System.IO.File.Create(path); }
    }
}
