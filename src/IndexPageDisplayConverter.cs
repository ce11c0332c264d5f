/*
 * Formats a page as "Page N", where N is its zero-based index in the list passed as the converter
 * parameter, so the first page shows as "Page 0" and a page not in that list shows as "Page -1".
 * Converting back is not supported.
 */
using System;
using System.Collections.Generic;

using System.Windows.Data;
using ComicTool.Model;

namespace ComicTool
{
    public class IndexPageDisplayConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return string.Format("Page " + ((IList<Page>)parameter).IndexOf((Page)value)); 
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
} 
