/*
 * End-to-end tests that start the real App inside PluginHost, build small CBZ archives in a
 * temporary folder, and drive the reader through clicks, key chords, drops and mouse events. Each
 * test goes through Start, which resets the shortcut singleton and pumps the dispatcher until it
 * is quiet. Open then waits with Pump(Loaded) until every non-GIF page has a thumbnail. Checks
 * read the view model (ComicView and Comic), MainPage's container scaling, or the text from
 * host.Screen(). Errors the app reports reach Console.Error, and the tests capture that stream to
 * assert on the reported text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using ComicTool;
using ComicTool.Model;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using StbImageWriteSharp;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ComicTool.Tests
{
    /// <summary>
    /// The reader's tasks, each through the app as the plug-in starts it.
    /// </summary>
    public class ReaderTests : IDisposable
    {
        /// <summary>
        /// Each test class instance gets its own temporary folder, and Dispose deletes it
        /// recursively together with every CBZ, PDF and copy written into it.
        /// </summary>
        readonly string dir = Directory.CreateTempSubdirectory().FullName;
        readonly StringWriter errors = new StringWriter();
        PluginHost host;
        HttpListener server;

        public ReaderTests()
        {
            // Swapping Console.Error and Console.In changes process-wide state, as do the statics
            // PluginHost.Start replaces, which is why the assembly attribute above turns off
            // parallel test runs.
            Console.SetError(errors);
        }

        public void Dispose()
        {
            if (server != null)
                server.Close();
            Directory.Delete(dir, true);
        }

        MainPage Main { get { return (MainPage)host.Root; } }
        ComicView View { get { return (ComicView)Main.DataContext; } }
        Comic Comic { get { return View.Comic; } }
        IEnumerable<string> Names(IEnumerable<ComicTool.Model.Page> pages) { return pages.Select(p => p.Name); }

        static byte[] Image(int width, int height, bool jpeg)
        {
            // Three bytes per pixel give RGB data, and the byte cast wraps i * 7 modulo 256, so
            // the pixels vary instead of being flat.
            var data = Enumerable.Range(0, width * height * 3).Select(i => (byte)(i * 7)).ToArray();
            var stream = new MemoryStream();
            if (jpeg)
                new ImageWriter().WriteJpg(data, width, height, ColorComponents.RedGreenBlue, stream, 90);
            else
                new ImageWriter().WritePng(data, width, height, ColorComponents.RedGreenBlue, stream);
            return stream.ToArray();
        }

        /// <summary>
        /// Writes b.png (300x600), info.txt, a.jpg (400x200) and c.PNG (100x100) in unsorted order,
        /// plus d.gif when asked. The tests expect pages a, b, c (and d), with info.txt dropped, so
        /// the reader must filter by extension and sort.
        /// </summary>
        string Cbz(string name, bool gif = false)
        {
            var path = Path.Combine(dir, name);
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                var entries = new Dictionary<string, byte[]>
                {
                    { "b.png", Image(300, 600, false) }, { "info.txt", new byte[] { 1 } },
                    { "a.jpg", Image(400, 200, true) }, { "c.PNG", Image(100, 100, false) }
                };
                if (gif)
                    entries["d.gif"] = new byte[] { 0x47, 0x49, 0x46, 0x38, 0x39, 0x61, 1, 0, 1, 0 };
                foreach (var e in entries)
                    using (var s = zip.CreateEntry(e.Key).Open())
                        s.Write(e.Value, 0, e.Value.Length);
            }
            return path;
        }

        string Serve(string path)
        {
            // Binding to port 0 makes the OS pick a free loopback port, which is read back and
            // released so HttpListener can claim the same number.
            var port = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            port.Start();
            var url = "http://127.0.0.1:" + ((IPEndPoint)port.LocalEndpoint).Port + "/";
            port.Stop();
            server = new HttpListener();
            server.Prefixes.Add(url);
            server.Start();
            Task.Run(() =>
            {
                // Every request is answered with the same file's bytes, whatever path it asks for;
                // the loop stops once Dispose closes the listener.
                while (server.IsListening)
                {
                    var c = server.GetContext();
                    var bytes = File.ReadAllBytes(path);
                    c.Response.ContentLength64 = bytes.Length;
                    c.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    c.Response.Close();
                }
            });
            return url + Path.GetFileName(path);
        }

        void Start(string query = "", double width = 800, double height = 600)
        {
            // Each plug-in instance starts with fresh statics, as in its own application domain.
            typeof(ShortcutKeyManager).GetField("instance", BindingFlags.Static | BindingFlags.NonPublic)
                .SetValue(null, Activator.CreateInstance(typeof(ShortcutKeyManager), true));
            host = PluginHost.Start(() => new App(), query, width, height);
            // Pump without a condition returns after 300 ms with no queued work, so startup work
            // has settled before the test acts.
            host.Pump();
        }

        bool Loaded()
        {
            // A plain Pages.Count check is not enough, because pages appear before their
            // thumbnails do; this waits for every non-GIF page to have one.
            return Comic != null && Comic.Pages.Count > 0 && Comic.Pages.All(p => p.Thumbnail != null || p.Name.EndsWith(".gif"));
        }

        void Answer(string line)
        {
            // Each Open or Save test calls this just before the click that needs a file path, so
            // the single line holds that path.
            Console.SetIn(new StringReader(line + "\n"));
        }

        void Open(string path)
        {
            Answer(path);
            Assert.True(host.Click("Open"));
            // The second Pump lets work queued after the last thumbnail (such as fitting the first
            // page) finish before the test asserts.
            Assert.True(host.Pump(Loaded));
            host.Pump();
        }

        [Fact]
        public void StartDisablesCommandsUntilLoadAndHidesTheMenuAfterThreeSeconds()
        {
            Start();
            // Brackets mark enabled buttons and parentheses disabled ones, as PluginHost.Print
            // writes them, so these lines check which commands are on before and after loading.
            Assert.Contains("[Open] [Open URL] (Previous) (Next) (Zoom in)", host.Screen());
            Assert.Contains("(Save PDF) (Save CBZ) (Save original) [About]", host.Screen());
            Open(Cbz("c.cbz"));
            Assert.Contains("(Previous) [Next] [Zoom in]", host.Screen());
            Assert.Contains("[Save PDF] [Save CBZ] (Save original)", host.Screen());
            // The menu hides by itself within the 5000 ms allowed; entering LayoutRoot shows it,
            // and leaving hides it again.
            Assert.True(host.Pump(() => Main.Menu.CurrentState == Main.Hide, 5000));
            host.Mouse("enter", Main.LayoutRoot, new Point(5, 5));
            Assert.Equal(Main.Show, Main.Menu.CurrentState);
            host.Mouse("leave", Main.LayoutRoot, new Point(5, 5));
            Assert.Contains("Menu: Hide", host.Screen());
        }

        [Fact]
        public void OpenButtonLoadsSortedImagePagesAndFitsTheFirst()
        {
            Start();
            var progress = new List<string>();
            View.PropertyChanged += (s, e) => progress.Add(e.PropertyName + "=" + View.ProgressVisilibity + " " + View.ProgressText);
            Open(Cbz("c.cbz", true));
            // The GIF page is listed and sorted like the others but stays unloaded
            // (Pages[3].IsLoaded is false) while the other pages are shown.
            Assert.Equal(new[] { "a.jpg", "b.png", "c.PNG", "d.gif" }, Names(Comic.Pages));
            Assert.Contains("ProgressText=Visible Extracting", progress);
            Assert.Equal(Visibility.Collapsed, View.ProgressVisilibity);
            Assert.Same(Comic.Pages[0], Comic.CurrentPage);
            Assert.Equal(400, Comic.CurrentPage.Image.PixelWidth);
            // 800x600 window, 400x200 page: the width is the tighter side, less a 20 px margin.
            Assert.Equal(780 / 400.0, Main.Container.Scaling, 6);
            // 400 * 1.95 = 780 and 200 * 1.95 = 390, which is the extent the ScrollViewer reports
            // inside the 800x600 viewport.
            Assert.Contains("page 780x390 in 800x600 at 0,0", host.Screen());
            Assert.False(Comic.Pages[3].IsLoaded);
            // A viewport within the margin still fits the page, at 1 px.
            Start("", 20, 20);
            Open(Cbz("small.cbz"));
            Assert.Equal(1 / 400.0, Main.Container.Scaling, 6);
            // A clean run writes nothing to the captured error stream.
            Assert.Equal("", errors.ToString());
        }

        [Fact]
        public void DroppedFileOpens()
        {
            Start();
            host.Drop(Cbz("c.cbz"));
            Assert.True(host.Pump(Loaded));
            // Three pages, because info.txt is skipped and this archive has no GIF.
            Assert.Equal(3, Comic.Pages.Count);
        }

        [Fact]
        public void OpenUrlWindowDownloadsWithProgressCancelsAndReportsARelativeUrl()
        {
            var url = Serve(Cbz("c.cbz"));
            Start();
            var percents = new List<string>();
            View.PropertyChanged += (s, e) => { if (e.PropertyName == "ProgressPercent") percents.Add(View.ProgressText + " " + View.ProgressPercent); };
            // Ctrl+Alt+O opens the Open URL window; Cancel closes it without loading anything.
            host.Key("Ctrl+Alt+O");
            Assert.Equal("Open URL", host.Windows.Single().Title);
            host.Click("Cancel");
            host.Pump();
            Assert.Empty(host.Windows);
            Assert.Null(Comic);
            host.Click("Open URL");
            // A relative URL is reported through the error stream and leaves Comic null; only the
            // served absolute URL loads, passing through a progress of 100 along the way.
            host.Type("comics/c.cbz");
            host.Click("OK");
            host.Pump();
            Assert.Contains("Unhandled Error in Silverlight Application", errors.ToString());
            Assert.Null(Comic);
            host.Click("Open URL");
            host.Type(url);
            host.Click("OK");
            Assert.True(host.Pump(Loaded));
            Assert.Contains("Downloading 100", percents);
            Assert.Equal(3, Comic.Pages.Count);
        }

        [Fact]
        public void QueryStringOpensTheComicAtStart()
        {
            var url = Serve(Cbz("c.cbz"));
            // The page query string carries the escaped URL under the key c, which
            // PluginHost.Start unescapes into HtmlPage.Document.
            Start("c=" + Uri.EscapeDataString(url));
            Assert.True(host.Pump(Loaded));
            Assert.Equal("a.jpg", Comic.CurrentPage.Name);
        }

        [Fact]
        public void NextAndPreviousByKeysButtonsAndPageClickStopAtTheEnds()
        {
            Start();
            Open(Cbz("c.cbz"));
            host.Key("Space");
            Assert.Equal("b.png", Comic.CurrentPage.Name);
            // With three pages the second Ctrl+Right reaches index 2, the last one; the Next
            // button is then disabled, so Click returns false, and running NextCommand directly
            // leaves the index where it is.
            host.Key("Ctrl+Right");
            host.Key("Ctrl+Right");
            Assert.Equal(2, Comic.CurrentIndex);
            Assert.False(host.Click("Next"));
            View.NextCommand.Execute(null);
            Assert.Equal(2, Comic.CurrentIndex);
            host.Click("Previous");
            // Previous and the first Ctrl+Left bring the index to 0, and the second Ctrl+Left does
            // nothing at that end.
            host.Key("Ctrl+Left");
            host.Key("Ctrl+Left");
            Assert.Equal(0, Comic.CurrentIndex);
            host.Mouse("down", Main.Container, new Point(5, 5));
            Assert.Equal("b.png", Comic.CurrentPage.Name);
            host.Pump();
            // b.png (300x600) is fitted by height: 580 / 600 gives a width of 300 * 580 / 600 =
            // 290.
            Assert.Contains("page 290x580 in 800x600", host.Screen());
        }

        [Fact]
        public void ZoomAndFitByKeysButtonsAndViewModelCommands()
        {
            Start();
            Open(Cbz("c.cbz"));
            host.Key("Ctrl+Up");
            host.Key("Ctrl+Up");
            // Fit is 1.95, and each Ctrl+Up adds 0.1: 1.95 + 0.2 = 2.15. Ctrl+Down and the -
            // button then return it to 1.95.
            Assert.Equal(2.15, Main.Container.Scaling);
            host.Key("Ctrl+Down");
            host.Click("-");
            Assert.Equal(1.95, Main.Container.Scaling);
            Main.Container.Scaling = 0.15;
            host.Click("-");
            host.Key("Ctrl+Down");
            // From 0.15, two decrements stop at the floor of 0.1 instead of going below it, while
            // setting 0 directly throws.
            Assert.Equal(0.1, Main.Container.Scaling);
            Assert.Throws<ArgumentOutOfRangeException>(() => Main.Container.Scaling = 0);
            host.Key("Ctrl+Alt+A");
            Assert.Equal(1.95, Main.Container.Scaling, 6);
            host.Click("+");
            host.Click("Fit");
            Assert.Equal(1.95, Main.Container.Scaling, 6);
            host.Click("Zoom in");
            Assert.Equal(1.1, Main.Container.Scaling);
            host.Click("Zoom out");
            host.Click("Zoom out");
            Assert.Equal(0.9, Main.Container.Scaling);
            // 400 * 0.9 by 200 * 0.9 gives the 360x180 extent.
            Assert.Contains("page 360x180", host.Screen());
            host.Click("Auto size");
            Assert.Equal(1.95, Main.Container.Scaling, 6);
        }

        [Fact]
        public void DraggingScrollsThePageWhichCoastsOnAndStops()
        {
            Start();
            Open(Cbz("c.cbz"));
            // Custom scaling at 8 times makes the page larger than the viewport, so both offsets
            // have room to scroll.
            Main.Container.ScalingMode = ImageTools.Controls.ImageEditorScalingMode.Custom;
            Main.Container.Scaling = 8;
            var viewer = Main.Container.Viewer;
            host.Mouse("down", viewer, new Point(400, 300));
            // Pumps shorter than the 10 ms tick, so two ticks never see the same pointer position.
            for (int i = 1; i <= 20; i++)
            {
                // Twenty moves of 5 px on each axis drag 100 px up and to the left, which scrolls
                // both offsets forward by the same amount.
                host.Mouse("move", viewer, new Point(400 - 5 * i, 300 - 5 * i));
                host.Pump(() => false, 5);
            }
            host.Mouse("up", viewer, new Point(300, 200));
            var released = viewer.HorizontalOffset;
            Assert.InRange(released, 1, 100);
            var before = -1.0;
            // Each round pumps 200 ms and stops once the offset gains less than 0.5 px, for at
            // most 50 rounds (10 s), so coasting must both add over 20 px and come to rest.
            for (int i = 0; i < 50 && viewer.HorizontalOffset - before > 0.5; i++)
            {
                before = viewer.HorizontalOffset;
                host.Pump(() => false, 200);
            }
            Assert.InRange(viewer.HorizontalOffset - before, 0, 0.5);
            Assert.True(before - released > 20);
            // Because the drag was diagonal, the horizontal and vertical offsets must stay equal
            // to 6 decimal places.
            Assert.Equal(viewer.HorizontalOffset, viewer.VerticalOffset, 6);
        }

        [Fact]
        public void EditPagesWindowDeletesRestoresAndMovesTheSelectedPage()
        {
            Start();
            Open(Cbz("c.cbz"));
            host.Key("Ctrl+Alt+E");
            var window = (EditPages)host.Windows.Single();
            // The thumbnail of a.jpg is 90x45 (400x200 scaled by 0.225), and the two leading
            // spaces mean it is not selected.
            Assert.Contains("  image 90x45 Page 0", host.Screen());
            // With no page selected, Delete changes nothing.
            host.Click("Delete");
            Assert.Equal(3, Comic.Pages.Count);
            host.Select(0);
            host.Click("Delete");
            Assert.Equal(new[] { "b.png", "c.PNG" }, Names(Comic.Pages));
            Assert.Equal(new[] { "a.jpg" }, Names(Comic.DeletedPages));
            window.deletedPages.SelectedItem = Comic.DeletedPages[0];
            host.Click("Restore");
            // Restore with no page selected appends the deleted page at the end.
            Assert.Equal(new[] { "b.png", "c.PNG", "a.jpg" }, Names(Comic.Pages));
            host.Click("Up");
            host.Click("Up");
            // Two moves bring a.jpg from index 2 to the top, and the third Up has no effect there.
            host.Click("Up");
            Assert.Equal(new[] { "a.jpg", "b.png", "c.PNG" }, Names(Comic.Pages));
            host.Click("Down");
            // After Down, a.jpg sits at index 1 and stays selected, shown by the leading asterisk.
            Assert.Contains("* image 90x45 Page 1", host.Screen());
            host.Select(2);
            host.Click("Delete");
            window.deletedPages.SelectedItem = Comic.DeletedPages[0];
            host.Select(0);
            host.Click("Restore");
            // Trace: pages b, a, c; deleting c leaves b, a. Restoring c with b (index 0) selected
            // inserts it at 0, giving c, b, a.
            Assert.Equal(new[] { "c.PNG", "b.png", "a.jpg" }, Names(Comic.Pages));
            host.Click("Close");
            Assert.Empty(host.Windows);
            // Pages[0] is not in DeletedPages, so the index found in that list is -1.
            Assert.Equal("Page -1", new IndexPageDisplayConverter().Convert(Comic.Pages[0], null, Comic.DeletedPages, null));
        }

        [Fact]
        public void DeleteCurrentPageKeepsTheIndexOrFallsBackToTheLastPage()
        {
            Start();
            Open(Cbz("c.cbz"));
            host.Key("Space");
            host.Click("Delete page");
            // Deleting b.png at index 1 keeps index 1, which now holds c.PNG. Deleting that leaves
            // only a.jpg, so the index falls back to the last page.
            Assert.Equal(new[] { "a.jpg", "c.PNG" }, Names(Comic.Pages));
            Assert.Equal("c.PNG", Comic.CurrentPage.Name);
            host.Click("Delete page");
            Assert.Equal("a.jpg", Comic.CurrentPage.Name);
            Assert.Same(Comic.CurrentPage.Image, Main.Container.Source);
        }

        [Fact]
        public void SavePdfWritesOnePageOfItsImageSizeForEachKeptPage()
        {
            Start();
            Open(Cbz("c.cbz"));
            host.Click("Delete page");
            var pdf = Path.Combine(dir, "c.pdf");
            Answer(pdf);
            host.Click("Save PDF");
            var document = PdfReader.Open(pdf, PdfDocumentOpenMode.Import);
            // Deleting the current first page leaves b.png and c.PNG, so each PDF page measures
            // its image's pixel size in points: 300x600 and 100x100.
            Assert.Equal(new[] { 300.0, 100.0 }, document.Pages.Cast<PdfPage>().Select(p => p.Width.Point));
            Assert.Equal(new[] { 600.0, 100.0 }, document.Pages.Cast<PdfPage>().Select(p => p.Height.Point));
        }

        [Fact]
        public void SaveCbzKeepsTheEditedOrderWhenReopened()
        {
            Start();
            Open(Cbz("c.cbz"));
            host.Key("Ctrl+Alt+E");
            host.Select(2);
            host.Click("Up");
            host.Click("Close");
            var cbz = Path.Combine(dir, "edited.cbz");
            Answer(cbz);
            host.Click("Save CBZ");
            host.Drop(cbz);
            // The old comic still satisfies Loaded, so the wait also requires the reopened first
            // page to carry the index prefix that Save CBZ adds to each name.
            Assert.True(host.Pump(() => Loaded() && Comic.Pages[0].Name.StartsWith("0")));
            // The edit moved c.PNG above b.png, and the saved names keep that order as 0_, 1_ and
            // 2_ prefixes.
            Assert.Equal(new[] { "0_a.jpg", "1_c.PNG", "2_b.png" }, Names(Comic.Pages));
        }

        [Fact]
        public void SaveOriginalWritesTheDownloadedBytesForUrlComicsOnly()
        {
            var file = Cbz("c.cbz");
            Start("c=" + Uri.EscapeDataString(Serve(file)));
            Assert.True(host.Pump(Loaded));
            var copy = Path.Combine(dir, "copy.cbz");
            Answer(copy);
            Assert.True(host.Click("Save original"));
            Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(copy));
            host.Drop(file);
            Assert.True(host.Pump(Loaded));
            // After a local file is dropped, Save original is disabled, so Click returns false.
            Assert.False(host.Click("Save original"));
        }

        [Fact]
        public void AboutShowsTheAssemblyVersion()
        {
            Start();
            host.Click("About");
            Assert.Equal(typeof(App).Assembly.GetName().Version.ToString(), ((About)host.Windows.Single()).version.Text);
            host.Click("OK");
            Assert.Empty(host.Windows);
        }

        [Fact]
        public void ShortcutsNeedTheExactModifiersAndSkipCommandsThatCannotRun()
        {
            Start();
            host.Key("Ctrl+Alt+E");
            // Before a comic is loaded, the Edit pages chord opens no window, because the command
            // cannot run.
            Assert.Empty(host.Windows);
            Open(Cbz("c.cbz"));
            host.Key("Ctrl+Shift+Right");
            host.Key("Shift+Space");
            // Ctrl+Shift+Right and Shift+Space carry an extra modifier, so neither turns the page.
            Assert.Equal(0, Comic.CurrentIndex);
            host.Key("Ctrl+Left");
            Assert.Equal(0, Comic.CurrentIndex);
            host.Key("Ctrl+Right");
            Assert.Equal(1, Comic.CurrentIndex);
        }

        [Fact]
        public void AFileThatIsNotAZipOrAnUnreachableUrlIsReportedToThePageAndTheAppGoesOn()
        {
            Start();
            var bad = Path.Combine(dir, "bad.cbz");
            File.WriteAllText(bad, "not a zip");
            // A text file that is not a zip is reported through the error stream in a form that
            // starts with a JavaScript throw statement.
            host.Drop(bad);
            host.Pump(() => errors.ToString().Contains("Unhandled Error"));
            Assert.Contains("throw new Error(\"Unhandled Error in Silverlight Application", errors.ToString());
            // Clearing the captured text lets the next wait see only the new report, which comes
            // from a URL on port 1 that nothing serves.
            errors.GetStringBuilder().Clear();
            host.Click("Open URL");
            host.Type("http://127.0.0.1:1/c.cbz");
            host.Click("OK");
            Assert.True(host.Pump(() => errors.ToString().Contains("Unhandled Error")));
            host.Drop(Cbz("c.cbz"));
            // After both failures, a valid drop still loads, showing the app keeps running.
            Assert.True(host.Pump(Loaded));
        }
    }
}
