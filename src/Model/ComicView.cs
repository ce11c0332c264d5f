/*
 * View model for the comic reader. It owns the current Comic and exposes commands for navigation,
 * zoom, export, opening a file or URL, and page editing, along with bindable progress properties
 * fed by the comic's loading events. Setting Comic unhooks and disposes the previous comic, then
 * subscribes to the new one. Those event handlers update the progress properties and call
 * RefreshCanExecute, so command availability follows the load state. Most commands are enabled
 * only while a comic is set, and Next and Previous also check CurrentIndex against the page count.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Windows;
using System.Windows.Browser;
using ImageTools;
using ImageTools.Controls;
using System.Windows.Input;
using System.Windows.Controls;

namespace ComicTool.Model
{
    public class ComicView : ViewModelBase
    {
        public ComicView()
        {
            SetupCommands();
            // Auto mode with Scaling 1.0 is the same state that AutoSizeCommand returns to.
            ScalingMode = ImageEditorScalingMode.Auto;
            Scaling = 1.0;
        }

        public ICommand EditComicCommand { get; private set; }

        public ICommand OpenURLCommand { get; private set; }
        
        public ICommand OpenFileCommand { get; private set; }

        public ICommand NextCommand { get; private set; }

        public ICommand PreviousCommand { get; private set; }

        public ICommand SavePDFCommand { get; private set; }

        public ICommand SaveCBZCommand { get; private set; }

        public ICommand SaveOriginalCommand { get; private set; }

        public ICommand AutoSizeCommand { get; private set; }
        
        public ICommand ZoomInCommand { get; private set; }
        
        public ICommand ZoomOutCommand { get; private set; }

        public ICommand DeleteCurrentPageCommand { get; private set; }

        private void SetupCommands()
        {
            // Enabled only when a later page exists: with 5 pages, CurrentIndex 3 gives 4 < 5,
            // which is true, and CurrentIndex 4 gives false.
            NextCommand = new DelegateCommand(this, Next, ()=>
                { 
                    if(Comic== null)
                    {
                        return false;
                    } 
                    return Comic.CurrentIndex + 1 < Comic.Pages.Count; 
                });

            PreviousCommand = new DelegateCommand(this, Previous, () =>
            {
                if (Comic == null)
                {
                    return false;
                }
                return Comic.CurrentIndex > 0; 
            });

            SavePDFCommand = new DelegateCommand(this, () => Comic.ExportPDF(), ComicIsLoaded);

            SaveCBZCommand = new DelegateCommand(this, () => Comic.ExportCBZ(), ComicIsLoaded);

            SaveOriginalCommand = new DelegateCommand(this, () => Comic.SaveOriginalFile(), () => ComicIsLoaded() && Comic.CanSaveOriginalFile());

            // Returns to automatic fitting and resets Scaling to 1.0, the value later zoom steps
            // start from.
            AutoSizeCommand = new DelegateCommand(this, () => 
            {
                ScalingMode = ImageEditorScalingMode.Auto;
                OnPropertyChanged("ScalingMode");
                Scaling = 1.0;
            }, ComicIsLoaded);


            // Lowers Scaling by 0.1, with a floor of 0.1. Rounding to two decimals stops drift:
            // 0.7 - 0.1 gives 0.6 rather than 0.59999. From 0.15 the result is 0.05, which is
            // clamped to 0.1. The mode switches to FixedScaling first, so the page fit cannot
            // overwrite the new value.
            ZoomOutCommand = new DelegateCommand(this, () =>{ ScalingMode = ImageEditorScalingMode.FixedScaling; OnPropertyChanged("ScalingMode"); Scaling = Math.Max(0.1, Math.Round(Scaling - 0.1, 2)); OnPropertyChanged("Scaling"); }, ComicIsLoaded);
            // Mirrors ZoomOutCommand in the other direction: 1.0 becomes 1.1, and 1.25 becomes
            // 1.35.
            ZoomInCommand = new DelegateCommand(this, () =>{ ScalingMode = ImageEditorScalingMode.FixedScaling; OnPropertyChanged("ScalingMode"); Scaling = Math.Max(0.1, Math.Round(Scaling + 0.1, 2)); OnPropertyChanged("Scaling"); }, ComicIsLoaded);


            // No enable predicate is passed here or for OpenURLCommand, so opening stays available
            // before any comic is loaded.
            OpenFileCommand = new DelegateCommand(this, () => {
                OpenFileDialog fileDialog = new OpenFileDialog();
                // ShowDialog returns a nullable bool, and a null result is treated the same as a
                // cancel.
                if (fileDialog.ShowDialog() ?? false)
                {
                    if (fileDialog.File != null)
                    {
                        Load(fileDialog.File);
                    }
                }
            });

            OpenURLCommand = new DelegateCommand(this, () =>  
            {
                OpenURL url = new OpenURL();
                url.Show();
                // The dialog's result and text are read only once it closes, in url_Closed.
                url.Closed += url_Closed;
            });


            EditComicCommand = new DelegateCommand(this, () =>
                {
                    EditPages page = new EditPages(this);
                    page.Show();
                }, ComicIsLoaded);

            // Moves the shown page into DeletedPages, where the EditPages window can restore it,
            // then asks the comic to refresh its current page.
            DeleteCurrentPageCommand = new DelegateCommand(this, () =>
                {
                    Comic.DeletedPages.Add(Comic.CurrentPage);
                    Comic.Pages.Remove(Comic.CurrentPage);
                    Comic.RefreshCurrentPage();
                }, ComicIsLoaded);



        }

        void url_Closed(object sender, EventArgs e)
        {
            var url = sender as OpenURL;
            // A null DialogResult counts as cancelled. Otherwise the typed text goes to Load,
            // which replaces the current comic.
            if (url.DialogResult??false)
            {
                Load(url.txtUrl.Text);
            }
        }

        private bool ComicIsLoaded()
        {
            return Comic != null;
        }

        public ImageEditorScalingMode ScalingMode { get; private set; }

        public double Scaling { get; set; }
        
        /// <summary>
        /// Clamps at the last page: with 5 pages at index 4 the index stays 4. Raising "Comic"
        /// makes bindings re-read the page, and RefreshCanExecute updates Next and Previous for the
        /// new index.
        /// </summary>
        void Next()
        {
            var currentIndex = Comic.CurrentIndex + 1;
            if (currentIndex >= Comic.Pages.Count)
            {
                currentIndex = Comic.Pages.Count - 1;
            }
            Comic.CurrentIndex = currentIndex;
            OnPropertyChanged("Comic");
            RefreshCanExecute();
        }


        void Previous()
        {
            // Clamps at the first page, so index 0 stays 0.
            var currentIndex = Comic.CurrentIndex - 1;
            if (currentIndex < 0)
            {
                currentIndex = 0;
            }
            Comic.CurrentIndex = currentIndex;
            OnPropertyChanged("Comic");
            RefreshCanExecute();
        }

        public void Load(string url)
        {
            // new Uri(string) needs an absolute URI and throws UriFormatException on other text,
            // before the current comic is touched.
            Comic = new Comic(new Uri(url));
        }
        

        public void Load(FileInfo info)
        {
            Comic = new Comic(info);
        }
        

        Visibility progressVisiblity = Visibility.Collapsed;
        /// <summary>
        /// Change notification uses this exact spelling, so bindings must name the property
        /// ProgressVisilibity.
        /// </summary>
        public Visibility ProgressVisilibity
        {
            get
            {
                return progressVisiblity;
            }
            private set
            {
                progressVisiblity = value;
                OnPropertyChanged("ProgressVisilibity");
            }
        }
        int progressPercent;
        public int ProgressPercent
        {
            get
            {
                return progressPercent;
            }
            private set
            {
                progressPercent = value;
                OnPropertyChanged("ProgressPercent");
            }
        }
        string progressText;
        public string ProgressText
        {
            get
            {
                return progressText;
            }
            private set
            {
                progressText = value;
                OnPropertyChanged("ProgressText");
            }
        }
        bool progressIndeterminate;

        public bool ProgressIndeterminate
        {
            get
            {
                return progressIndeterminate;
            }
            private set
            {
                progressIndeterminate = value;
                OnPropertyChanged("ProgressIndeterminate");
            }
        }

        private Comic comic = null;

        public Comic Comic
        {
            get
            {
                return comic;
            }
            // Only the two Load overloads call this setter, and both pass a new Comic, so value is
            // not null here. The old comic is unhooked before it is disposed so that its events
            // stop reaching this view.
            private set
            {
                if (comic != null)
                {
                    comic.ComicLoadingProgress -= comic_ComicLoadingProgress;
                    comic.ComicLoadingCompleted -= comic_ComicLoadingCompleted;
                    comic.Dispose();
                }

                comic = value;
                comic.ComicLoadingProgress += comic_ComicLoadingProgress;
                comic.ComicLoadingCompleted += comic_ComicLoadingCompleted;

                OnPropertyChanged("Comic");
            }
        }

        void comic_ComicLoadingCompleted(object sender, EventArgs e)
        {
            // Hides progress once loading ends and re-evaluates every command, so Next and
            // Previous reflect the final page count.
            ProgressVisilibity = Visibility.Collapsed;
            RefreshCanExecute();
        }

        void comic_ComicLoadingProgress(object sender, ComicLoadingProgressEventArgs e)
        {
            ProgressVisilibity = Visibility.Visible;
            ProgressText = e.Text;
            // A null Percent switches the bar to indeterminate. While indeterminate,
            // ProgressPercent keeps its last value.
            if (!e.Percent.HasValue)
            {
                ProgressIndeterminate = true;
            }
            else
            {
                ProgressIndeterminate = false;
                ProgressPercent = e.Percent.Value;
            }
            RefreshCanExecute();
        }
    }

}
