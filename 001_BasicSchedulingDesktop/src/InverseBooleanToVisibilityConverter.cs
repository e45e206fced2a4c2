using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace BasicScheduling.Desktop;

/// <summary>
/// True collapses the element and anything else shows it, the reverse of BooleanToVisibilityConverter.
/// </summary>
public sealed class InverseBooleanToVisibilityConverter : IValueConverter
{
	public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
		value is true ? Visibility.Collapsed : Visibility.Visible;

	public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
		value is not Visibility.Visible;
}
