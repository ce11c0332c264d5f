/*
 * Holds one comic page: its name, its raw bytes, and the decoded image and thumbnail. Bytes are
 * written into Input first; StoreBytes copies them into Bytes and drops the stream, and
 * SetupSource then decodes Bytes into an ExtendedImage, so StoreBytes must run before SetupSource.
 * When decoding finishes, IsLoaded is set and LoadingCompleted is raised. The thumbnail and the
 * property change notifications are queued through the dispatcher. Pages order by Name.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Json;
using ImageTools;
using ImageTools.Filtering;
using System.Windows.Media.Imaging;

namespace ComicTool.Model
{

    public class Page : ViewModelBase, IComparable<Page>
    {
        public event EventHandler LoadingCompleted;

        public Page(string name)
        {
            Name = name;
            Input = new MemoryStream();
        }

        public string Name { get; private set; }
        
        public MemoryStream Input { get; private set; }

        public ExtendedImage Image { get; private set; }

        public WriteableBitmap Thumbnail { get; private set; }

        public bool IsLoaded { get; private set; }

        internal void StoreBytes()
        {
            // A null Input means the bytes were already stored, so a second call keeps the first
            // copy.
            if (Input != null)
            {  
                Bytes = Input.ToArray();
                Input = null;
            }
        }

        internal void SetupSource()
        {
            // Decodes only once; later calls reuse the same image.
            if (Image == null)
            {
                Image = CreateImage(new MemoryStream(Bytes));
            }
        }

        private ExtendedImage CreateImage(Stream stream)
        {
            var img = new ExtendedImage();
            img.SetSource(stream);
            img.LoadingCompleted += image_LoadingCompleted;
            return img;
        }

        private void image_LoadingCompleted(object sender, EventArgs e)
        {
            IsLoaded = true;
            Utility.Dispatcher.BeginInvoke(new Action(() => 
                {
                    Thumbnail = ExtendedImage.Resize(Image, 90, new NearestNeighborResizer()).ToBitmap(); 
                    RefreshImage();
                }));
            if (LoadingCompleted != null)
            {
                LoadingCompleted(this, e);
            }
        }

        internal void RefreshImage()
        {
            OnPropertyChanged("Image");
            OnPropertyChanged("IsLoaded");
            OnPropertyChanged("Thumbnail");
            
        }

        public byte[] Bytes { get; private set; }

        public int CompareTo(Page other)
        {
            // String.CompareTo compares culture-sensitively, not numerically, so "page10" sorts
            // before "page2".
            return Name.CompareTo(other.Name);
        }
    }

   
}
