/*
 * Turns a byte count into readable text: it divides by 1024 until the value drops below 1024 or
 * reaches TB, then formats it with pt-BR number rules.
 */
using System.Globalization;

namespace VideoImport.Helpers;

public static class ByteSizeFormatter
{
    private static readonly string[] Units = ["B", "KB", "MB", "GB", "TB"];
    private static readonly CultureInfo Culture = CultureInfo.GetCultureInfo("pt-BR");

    public static string Format(long bytes)
    {
        double value = bytes;
        int unitIndex = 0;
        while (value >= 1024 && unitIndex < Units.Length - 1)
        {
            value /= 1024;
            unitIndex++;
        }
        // Plain bytes get no decimals. For example, 1536 becomes "1,5 KB" because pt-BR uses a
        // comma.
        int decimals = unitIndex == 0 ? 0 : 1;
        return $"{value.ToString("N" + decimals, Culture)} {Units[unitIndex]}";
    }
}
