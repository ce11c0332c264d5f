/*
 * Shows an About dialog whose version text comes from the running assembly's name, and closes with
 * a true or false dialog result from its OK and Cancel buttons.
 */
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;

namespace ComicTool
{
    public partial class About : ChildWindow
    {
        public About()
        {
            InitializeComponent();
            var asmName = new AssemblyName(Assembly.GetExecutingAssembly().FullName);
            version.Text = asmName.Version.ToString();
            
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }
    }
}
