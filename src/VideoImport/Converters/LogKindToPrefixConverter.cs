using System.Globalization;
using System.Windows.Data;

namespace VideoImport.Converters;

/// <summary>Tipo da linha do log (Error, Warning, Success) → prefixo.</summary>
public sealed class LogKindToPrefixConverter : IValueConverter
{
    /// <summary>
    /// Matching uses the value's ToString, so an enum member or a plain string with the same exact,
    /// case-sensitive name both work. Null and anything else get no prefix.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value?.ToString() switch
    {
        "Error" => "✖ ",
        "Warning" => "⚠ ",
        "Success" => "✔ ",
        _ => "",
    };

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        Binding.DoNothing;
}
