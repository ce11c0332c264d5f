/*
 * Loads a zipped comic from a local file or a downloaded URL, turns its image entries into pages,
 * and writes the pages back out as a PDF, as a renumbered CBZ or as the downloaded bytes. Reading
 * and unzipping run on thread-pool threads inside Run, which sends any exception to Fail. Post
 * hands every page list, progress report and failure to the UI thread, so Pages, CurrentIndex and
 * the events are only touched there. The volatile disposed flag is the shared stop signal: Run
 * checks it before starting, Extract between entries, and Post just before each queued action
 * runs.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Controls;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace ComicTool.Model
{
    /// <summary>
    /// A CBZ comic. Loading runs off the UI thread; its events reach the view through
    /// Utility.Dispatcher until Dispose.
    /// </summary>
    public class Comic : ViewModelBase
    {
        /// <summary>
        /// Matched case-insensitively against the entry's extension, so "p01.JPG" is a page while
        /// "info.txt" and folder entries, whose extension is empty, are skipped.
        /// </summary>
        static readonly string[] ImageExtensions = { ".jpg", ".jpeg", ".png", ".gif", ".bmp" };
        const string CbzFilter = "Comic book (*.cbz)|*.cbz";

        /// <summary>
        /// Set only by the URL constructor; Dispose cancels the download through it.
        /// </summary>
        WebClient client;
        /// <summary>
        /// The downloaded archive, kept once a download finishes without error; it stays null for
        /// comics opened from a file.
        /// </summary>
        byte[] original;
        /// <summary>
        /// Volatile because Dispose writes it on the UI thread while pool threads and queued
        /// actions read it.
        /// </summary>
        volatile bool disposed;

        public event EventHandler<ComicLoadingProgressEventArgs> ComicLoadingProgress;
        public event EventHandler ComicLoadingCompleted;

        public Comic(FileInfo file)
        {
            // The file is read on the pool thread inside Run, so a missing or unreadable file
            // reaches Fail instead of throwing from the constructor.
            ThreadPool.QueueUserWorkItem(s => Run(() => Extract(File.ReadAllBytes(file.FullName))));
        }

        public Comic(Uri url)
        {
            client = new WebClient();
            // WebClient gives -1 for TotalBytesToReceive when the size is unknown; the percent is
            // then null, which listeners show as indeterminate.
            client.DownloadProgressChanged += (s, e) => Progress("Downloading", e.TotalBytesToReceive < 0 ? (int?)null : e.ProgressPercentage);
            client.DownloadDataCompleted += (s, e) =>
            {
                // A cancelled download, as after Dispose, ends quietly; only a completed one is
                // stored in original and then extracted on a pool thread.
                if (e.Error != null)
                    Fail(e.Error);
                else if (!e.Cancelled)
                    ThreadPool.QueueUserWorkItem(x => Run(() => Extract(original = e.Result)));
            };
            // WebClient raises its events on the UI thread, in order, through its synchronization
            // context.
            client.DownloadDataAsync(url);
        }

        public ObservableCollection<Page> Pages { get; private set; } = new ObservableCollection<Page>();

        public ObservableCollection<Page> DeletedPages { get; private set; } = new ObservableCollection<Page>();

        public int CurrentIndex { get; set; }

        /// <summary>
        /// The last page when CurrentIndex is past the end; null without pages.
        /// </summary>
        public Page CurrentPage
        {
            get
            {
                // With 5 pages and CurrentIndex 9 this gives Pages[4].
                return Pages.Count == 0 ? null : Pages[Math.Min(CurrentIndex, Pages.Count - 1)];
            }
        }

        public void RefreshCurrentPage()
        {
            // Setting CurrentIndex raises no notification, so callers use this to make bindings
            // re-read CurrentPage.
            OnPropertyChanged("CurrentPage");
        }

        void Extract(byte[] data)
        {
            // Pages are gathered in a local list on the worker and only added to the bound Pages
            // collection on the UI thread.
            var pages = new List<Page>();
            using (var zip = new ZipArchive(new MemoryStream(data)))
            {
                var entries = zip.Entries.Where(e => ImageExtensions.Contains(Path.GetExtension(e.FullName), StringComparer.OrdinalIgnoreCase)).ToList();
                foreach (var entry in entries)
                {
                    // Returning here stops a long extraction after Dispose and skips the
                    // completion event.
                    if (disposed)
                        return;
                    var page = new Page(entry.FullName);
                    using (var stream = entry.Open())
                        stream.CopyTo(page.Input);
                    page.StoreBytes();
                    pages.Add(page);
                    // Integer percent: the 3rd of 7 entries gives 42. With no image entries the
                    // loop never runs, so there is no division by zero.
                    Progress("Extracting", pages.Count * 100 / entries.Count);
                }
            }
            // All pages are handed over in one posted action, so the view never sees a half-filled
            // list; an archive without images completes with empty Pages and a null CurrentPage.
            Post(() =>
            {
                // The order comes from Page's own comparison, not from the entry order in the zip.
                pages.Sort();
                foreach (var page in pages)
                {
                    Pages.Add(page);
                    page.SetupSource();
                }
                // CurrentIndex is reset before RefreshCurrentPage so the notification reports the
                // first page.
                CurrentIndex = 0;
                RefreshCurrentPage();
                if (ComicLoadingCompleted != null)
                    ComicLoadingCompleted(this, EventArgs.Empty);
            });
        }

        void Run(Action work)
        {
            try
            {
                // Work whose turn comes after Dispose is skipped; failures from reading or
                // unzipping go to Fail.
                if (!disposed)
                    work();
            }
            catch (Exception e)
            {
                Fail(e);
            }
        }

        /// <summary>
        /// Throws on the UI thread, where App's handler reports it.
        /// </summary>
        void Fail(Exception e)
        {
            // ExceptionDispatchInfo rethrows with the original stack trace; going through Post, a
            // failure after Dispose is dropped.
            Post(() => ExceptionDispatchInfo.Throw(e));
        }

        void Progress(string text, int? percent)
        {
            Post(() =>
            {
                // The event is read inside the posted action, so handlers run on the UI thread.
                if (ComicLoadingProgress != null)
                    ComicLoadingProgress(this, new ComicLoadingProgressEventArgs(text, percent));
            });
        }

        void Post(Action action)
        {
            // disposed is checked when the action runs, not when it is queued, so actions queued
            // before Dispose are dropped as well.
            Utility.Dispatcher.BeginInvoke(() => { if (!disposed) action(); });
        }

        static void Save(string filter, Action<Stream> write)
        {
            var dialog = new SaveFileDialog { Filter = filter };
            // A null result counts as cancelled; write is then never called and no file is
            // created.
            if (dialog.ShowDialog() ?? false)
            {
                using (var stream = dialog.OpenFile())
                    write(stream);
            }
        }

        /// <summary>
        /// A point per pixel.
        /// </summary>
        public void ExportPDF()
        {
            Save("PDF (*.pdf)|*.pdf", stream =>
            {
                var document = new PdfDocument();
                foreach (var page in Pages)
                {
                    // Each page is decoded again from its stored bytes; an 800x1200 pixel image
                    // gives an 800x1200 point page.
                    var image = XImage.FromStream(new MemoryStream(page.Bytes));
                    var pdfPage = document.AddPage();
                    pdfPage.Width = XUnit.FromPoint(image.PixelWidth);
                    pdfPage.Height = XUnit.FromPoint(image.PixelHeight);
                    using (var graphics = XGraphics.FromPdfPage(pdfPage))
                        graphics.DrawImage(image, 0, 0, image.PixelWidth, image.PixelHeight);
                }
                document.Save(stream);
            });
        }

        /// <summary>
        /// Names start with the zero-padded position, so reopening keeps the order.
        /// </summary>
        public void ExportCBZ()
        {
            Save(CbzFilter, stream =>
            {
                using (var zip = new ZipArchive(stream, ZipArchiveMode.Create))
                {
                    // The padding width is the digit count of the page count: 12 pages give "D2"
                    // and names 00_ to 11_, 9 pages give "D1" and names 0_ to 8_.
                    var format = "D" + Pages.Count.ToString().Length;
                    for (int i = 0; i < Pages.Count; i++)
                    {
                        // The position prefix keeps entries distinct even when two pages share a
                        // name.
                        using (var entry = zip.CreateEntry(i.ToString(format) + "_" + Pages[i].Name).Open())
                            entry.Write(Pages[i].Bytes, 0, Pages[i].Bytes.Length);
                    }
                }
            });
        }

        public void SaveOriginalFile()
        {
            Save(CbzFilter, stream => stream.Write(original, 0, original.Length));
        }

        public bool CanSaveOriginalFile()
        {
            // True only after a download completed without error, since only then is original set.
            return original != null;
        }

        public void Dispose()
        {
            // The flag is set first so pool work and queued actions see it; only URL comics have a
            // download to cancel.
            disposed = true;
            if (client != null)
                client.CancelAsync();
        }
    }
}
