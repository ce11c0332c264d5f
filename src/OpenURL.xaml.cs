/*
 * Dialog that asks for a URL. OK and Cancel set the dialog result to true or false, and URL
 * returns the text box content exactly as typed.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace ComicTool
{
    public partial class OpenURL : ChildWindow
    {
        public OpenURL()
        {
            InitializeComponent();
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }
        public String URL
        {
            get { return txtUrl.Text; }
        }
    }
}
