using System;
using System.Collections.Generic;
using System.Windows.Threading;

namespace ComicTool
{
    public static class Utility
    {
        /// <summary>
        /// The UI thread's dispatcher, set by MainPage. Work from other threads reaches the view
        /// through it.
        /// </summary>
        public static Dispatcher Dispatcher { get; set; }

        public static void ForEach<T>(IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items)
            {
                action(item);
            }
        }
    }
}
