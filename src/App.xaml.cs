using System;
using System.Windows;
using System.Windows.Browser;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using ImageTools.IO;
using ImageTools.IO.Jpeg;
using ImageTools.IO.Png;
namespace ComicTool
{
    public partial class App : Application
    {
        public App()
        {
            Startup += this.Application_Startup;
            Exit += this.Application_Exit;
            UnhandledException += this.Application_UnhandledException;

            InitializeComponent();
        }

        /// <summary>
        /// Registers the JPEG and PNG decoders before any view exists, so page images in other
        /// formats cannot be decoded.
        /// </summary>
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            Decoders.AddDecoder<JpegDecoder>();
            Decoders.AddDecoder<PngDecoder>();
            RootVisual = new MainPage();
        }

        private void Application_Exit(object sender, EventArgs e)
        {

        }

        private void Application_UnhandledException(object sender, ApplicationUnhandledExceptionEventArgs e)
        {
            // If the app is running outside of the debugger then report the exception using
            // the browser's exception mechanism. On IE this will display it a yellow alert 
            // icon in the status bar and Firefox will display a script error.
            if (!System.Diagnostics.Debugger.IsAttached)
            {

                // NOTE: This will allow the application to continue running after an exception has been thrown
                // but not handled. 
                e.Handled = true;
                // The report is deferred until this handler has returned.
                Deployment.Current.Dispatcher.BeginInvoke(delegate { ReportErrorToDOM(e); });
            }
        }

        private void ReportErrorToDOM(ApplicationUnhandledExceptionEventArgs e)
        {
            // Any failure while reporting to the page is swallowed, so reporting never raises a
            // second error.
            try
            {
                string errorMsg = e.ExceptionObject.Message + e.ExceptionObject.StackTrace;
                // Double quotes and CRLF are rewritten so the message stays inside the JavaScript
                // string literal passed to Eval.
                errorMsg = errorMsg.Replace('"', '\'').Replace("\r\n", @"\n");

                System.Windows.Browser.HtmlPage.Window.Eval("throw new Error(\"Unhandled Error in Silverlight Application " + errorMsg + "\");");
            }
            catch (Exception)
            {
            }
        }
    }
}
