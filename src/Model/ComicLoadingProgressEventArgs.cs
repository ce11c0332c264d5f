/*
 * Carries one progress report of a comic load: a stage label and a percentage, or null when
 * unknown.
 */
using System;

namespace ComicTool.Model
{
    public class ComicLoadingProgressEventArgs : EventArgs
    {
        public ComicLoadingProgressEventArgs(string text, int? percent)
        {
            Text = text;
            Percent = percent;
        }

        public string Text { get; private set; }

        /// <summary>
        /// Null when the progress is indeterminate.
        /// </summary>
        public int? Percent { get; private set; }
    }
}
