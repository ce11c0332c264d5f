/*
 * A child window that edits the page list of the comic held by the given ComicView. Removing moves
 * the selected page from comic.Pages into comic.DeletedPages, and restoring moves it back, either
 * in front of the selected page or at the end. Two more handlers shift the selected page one slot
 * up or down, and the last one closes the window. The window binds to the view through DataContext
 * but edits the comic captured when it was built.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using ComicTool.Model;

namespace ComicTool
{
    public partial class EditPages : ChildWindow
    {
        private Comic comic;

        public EditPages(ComicView view)
        {
            InitializeComponent();
            DataContext = view;
            // Captured once, so if the view loads another comic while this window is open, the
            // window keeps editing the earlier one.
            this.comic = view.Comic;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            var page = pages.SelectedItem as Page;
            if (page != null)
            {
                // The page object is kept in DeletedPages rather than discarded, which is what
                // lets the restore handler bring it back.
                comic.Pages.Remove(page);
                comic.DeletedPages.Add(page);
            }
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            var page = deletedPages.SelectedItem as Page;
            if (page != null)
            {
                comic.DeletedPages.Remove(page);  
                var selected = pages.SelectedItem as Page;
                if(selected!=null)
                {
                    // Insert at the selected page's index puts the restored page in front of it:
                    // with the selection at index 2, the restored page takes index 2 and the
                    // selection moves to 3.
                    var pos = comic.Pages.IndexOf(selected);
                    comic.Pages.Insert(pos, page);
                }
                else
                {
                    comic.Pages.Add(page);
                }
                pages.SelectedItem = page;
            }
        }

        private void Button_Click_2(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Button_Click_3(object sender, RoutedEventArgs e)
        {
            var page = pages.SelectedItem as Page;
            if (page != null)
            {
                var index = comic.Pages.IndexOf(page);
                // Index 0 is already first. After Remove, Insert at index - 1 puts the page one
                // slot earlier, and re-selecting keeps it chosen for the next move.
                if (index > 0)
                {
                    comic.Pages.Remove(page);
                    comic.Pages.Insert(index - 1, page);
                    pages.SelectedItem = page;
                }
            }
        }

        private void Button_Click_4(object sender, RoutedEventArgs e)
        {
            var page = pages.SelectedItem as Page;
            if (page != null)
            {
                var index = comic.Pages.IndexOf(page);
                // After Remove the list is one shorter, so index + 1 lands one slot later: a page
                // at 1 of 4 is removed, then inserted at 2 of the remaining 3, after the page that
                // followed it.
                if (index < comic.Pages.Count - 1)
                {
                    comic.Pages.Remove(page);
                    comic.Pages.Insert(index + 1, page);
                    pages.SelectedItem = page;
                }
            }
        }
    }
}
