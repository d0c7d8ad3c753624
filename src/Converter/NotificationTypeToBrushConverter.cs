/*
 * Converts a NotifyControl notification level into the background brush for a WPF binding, with
 * one fixed colour for each of the four levels. Any input that is not one of those four levels
 * throws NotSupportedException, and so does converting back.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace Belvero.Converter
{
    public class NotificationTypeToBrushConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is Controls.NotifyControl.NotificationLevel)
            {
                switch ((Controls.NotifyControl.NotificationLevel)value)
                {
                    case Controls.NotifyControl.NotificationLevel.Error:
                        return new SolidColorBrush(Color.FromRgb(215, 38, 56));
                    case Controls.NotifyControl.NotificationLevel.Message:
                        // This case parses a hex string through BrushConverter and returns the
                        // result as a plain object, while the other cases build a SolidColorBrush
                        // directly from RGB bytes.
                        return new BrushConverter().ConvertFrom("#00205B");
                    case Controls.NotifyControl.NotificationLevel.Warning:
                        return new SolidColorBrush(Color.FromRgb(255, 205, 87));
                    case Controls.NotifyControl.NotificationLevel.Success:
                        return new SolidColorBrush(Color.FromRgb(0, 170, 19));
                    default:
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
