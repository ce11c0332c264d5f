/*
 * Builds a ComicView as the data context and loads a comic named by the page's c query parameter,
 * or the first dropped file. Once loaded, it maps keyboard shortcuts to the view's commands and to
 * the zoom handlers. The zoom-in and zoom-out buttons switch the image container to custom scaling
 * and step Scaling by 0.1, while the page-fit button returns it to page mode. The toolbar is shown
 * on mouse enter, and hidden on mouse leave and three seconds after load.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Browser;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using ComicTool.Model;

namespace ComicTool
{
    public partial class MainPage : UserControl
    {
        private ComicView view = null;
        
        public MainPage()
        {
            // Set before the view is created, so any code using Utility has the page's dispatcher
            // from the start.
            Utility.Dispatcher = Dispatcher;
            InitializeComponent();
            Drop += MainPage_Drop;
            view = new ComicView();
            DataContext = view;
			string path;
			// Loading from the query string happens in the constructor, before Loaded fires.
			// Shortcuts are registered only once Loaded fires.
			if(HtmlPage.Document.QueryString.TryGetValue("c", out path))
                view.Load(path);			
			Loaded += MainPage_Loaded;
        }

        void MainPage_Loaded(object sender, RoutedEventArgs e)
        {
            ShortcutKeyManager.Instance.AddListener(this);
            ShortcutKeyManager.Instance.AddShortcut(ModifierKeys.Control | ModifierKeys.Alt, Key.O, view.OpenURLCommand );
            ShortcutKeyManager.Instance.AddShortcut(ModifierKeys.Control | ModifierKeys.Alt, Key.E, view.EditComicCommand );
            ShortcutKeyManager.Instance.AddShortcut(ModifierKeys.None, Key.Space, view.NextCommand );
            ShortcutKeyManager.Instance.AddShortcut(ModifierKeys.Control, Key.Right, view.NextCommand );
            ShortcutKeyManager.Instance.AddShortcut(ModifierKeys.Control, Key.Left, view.PreviousCommand );
            // The zoom and fit handlers are reused for shortcuts with null arguments, which they
            // do not read.
            ShortcutKeyManager.Instance.AddShortcut(ModifierKeys.Control, Key.Up, () => Button_Click_4(null, null) );
            ShortcutKeyManager.Instance.AddShortcut(ModifierKeys.Control, Key.Down, () => Button_Click_5(null, null));
            ShortcutKeyManager.Instance.AddShortcut(ModifierKeys.Control | ModifierKeys.Alt, Key.A, () => Button_Click_3(null, null));

            // A one-shot timer that hides the toolbar three seconds after load, then stops itself.
            var timer = new System.Windows.Threading.DispatcherTimer();
            timer.Tick += delegate(object s, EventArgs a)
            {
                VisualStateManager.GoToState(this, "Hide", true);
                timer.Stop();
            };
            timer.Interval = new TimeSpan(0, 0, 3);
            timer.Start();
        }
                
        void Button_Click_3(object sender, RoutedEventArgs e)
        {
            Container.ScalingMode = ImageTools.Controls.ImageEditorScalingMode.Page;
        }

        void Button_Click_4(object sender, RoutedEventArgs e)
        {
            // Custom mode is set first, so the next ScaleImage pass keeps the new Scaling instead
            // of fitting to the page.
            Container.ScalingMode = ImageTools.Controls.ImageEditorScalingMode.Custom;
            // Rounding to two places keeps repeated steps from drifting. For example, 0.15 becomes
            // 0.25.
            Container.Scaling = Math.Max(0.1, Math.Round(Container.Scaling + 0.1, 2));
        }

        void Button_Click_5(object sender, RoutedEventArgs e)
        {
            Container.ScalingMode = ImageTools.Controls.ImageEditorScalingMode.Custom;
            // The floor of 0.1 keeps Scaling above zero. For example, 0.12 becomes 0.1 rather than
            // 0.02.
            Container.Scaling = Math.Max(0.1, Math.Round(Container.Scaling - 0.1, 2));
        }

        void MainPage_Drop(object sender, DragEventArgs e)
        {
            if (e.Data == null)
                return;
            // Only the first dropped file is loaded; any others are ignored.
            FileInfo[] files = e.Data.GetData(DataFormats.FileDrop) as FileInfo[];
            if (files.Length > 0)
                view.Load(files[0]);
        }

        private void grid_MouseEnter(object sender, MouseEventArgs e)
        {
            VisualStateManager.GoToState(this, "Show", true);
        }

        private void grid_MouseLeave(object sender, MouseEventArgs e)
        {
            VisualStateManager.GoToState(this, "Hide", true);
        }

        private void Button_Click_7(object sender, RoutedEventArgs e)
        {
            var window = new About();
            window.Show();
        }

        private void Grid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A click on the grid advances to the next page only when the command allows it.
            if (view.NextCommand.CanExecute(null))
                view.NextCommand.Execute(null);
        }

    }
}
