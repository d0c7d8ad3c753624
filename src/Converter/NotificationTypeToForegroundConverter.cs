/*
 * Picks the text brush shown over a NotifyControl notification level, using the shared framework
 * brushes: black for Warning and white for the other three levels. Any other input, such as a
 * non-level value or an unlisted enum member, throws NotSupportedException.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace Belvero.Converter
{
    public class NotificationTypeToForegroundConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is Controls.NotifyControl.NotificationLevel)
            {
                switch ((Controls.NotifyControl.NotificationLevel)value)
                {
                    case Controls.NotifyControl.NotificationLevel.Error:
                        return Brushes.White;
                    case Controls.NotifyControl.NotificationLevel.Message:
                        return Brushes.White;
                    case Controls.NotifyControl.NotificationLevel.Warning:
                        return Brushes.Black;
                    case Controls.NotifyControl.NotificationLevel.Success:
                        return Brushes.White;
                    default:
                        // An unlisted level drops out of the switch and reaches the throw below,
                        // so a new level needs a case here as well as in the background converter.
                        break;
                }
            }
            throw new NotSupportedException();
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
