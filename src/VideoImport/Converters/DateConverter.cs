using System.Globalization;
using System.Windows.Data;

namespace VideoImport.Converters;

/// <summary>Data → "dd/MM/yyyy HH:mm"; sem data, "(desconhecida)", como TransferItem.DateDisplay.</summary>
public sealed class DateConverter : IValueConverter
{
    /// <summary>
    /// Only a DateTime is formatted; null and other types show the placeholder. The pattern uses
    /// the thread's current culture, not the culture argument, and "/" and ":" become that
    /// culture's separators.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is DateTime date ? date.ToString("dd/MM/yyyy HH:mm") : "(desconhecida)";

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        Binding.DoNothing;
}
