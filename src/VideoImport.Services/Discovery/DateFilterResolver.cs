using VideoImport.Models;

namespace VideoImport.Services.Discovery;

/// <summary>
/// A resolved inclusive-start / exclusive-end window (calendar days) for filtering files by
/// their capture date.
/// </summary>
/// <param name="StartInclusive">First instant of a matching day.</param>
/// <param name="EndExclusive">First instant past the last matching day; a file matches when
/// <c>StartInclusive &lt;= date &lt; EndExclusive</c>.</param>
public record DateRange(DateTime StartInclusive, DateTime EndExclusive);

/// <summary>
/// Turns a <see cref="DateFilterSettings"/> preset (plus a day-boundary "now") into a concrete
/// capture-date window, and decides whether a given capture date falls inside it.
/// </summary>
public static class DateFilterResolver
{
    /// <summary>
    /// Builds a window for the given preset, evaluated against <paramref name="now"/>'s local
    /// calendar day. Returns <c>true</c> ("no filter") for <see cref="DateFilterMode.All"/>.
    /// On failure returns <c>false</c> with a human-readable reason in <paramref name="error"/>.
    /// </summary>
    /// <param name="settings">Mode plus, for <c>Custom</c>, the inclusive day range.</param>
    /// <param name="now">"Now" on the local calendar.</param>
    /// <param name="range">The resolved window, or <c>null</c> when the preset is <see cref="DateFilterMode.All"/> or on failure.</param>
    /// <param name="error">Why resolution failed (blank <c>Custom</c> dates or an inverted range), otherwise <c>null</c>.</param>
    /// <returns><c>false</c> only on failure; <c>true</c> also for a <c>null</c> range (no filter).</returns>
    public static bool TryResolve(DateFilterSettings settings, DateTime now, out DateRange? range, out string? error)
    {
        error = null;
        range = null;
        DateOnly today = DateOnly.FromDateTime(now);

        switch (settings.Mode)
        {
            case DateFilterMode.All:
                return true;

            case DateFilterMode.Today:
                range = DayRange(today);
                return true;

            case DateFilterMode.Yesterday:
                range = DayRange(today.AddDays(-1));
                return true;

            case DateFilterMode.Last7Days:
                range = MultiDayRange(today.AddDays(-6), today);
                return true;

            case DateFilterMode.Last30Days:
                range = MultiDayRange(today.AddDays(-29), today);
                return true;

            case DateFilterMode.Custom:
                if (settings.CustomStartDate is null || settings.CustomEndDate is null)
                {
                    error = "Informe as datas \"De\" e \"Até\" para o período personalizado.";
                    return false;
                }

                if (settings.CustomStartDate > settings.CustomEndDate)
                {
                    error = "A data inicial não pode ser posterior à data final.";
                    return false;
                }

                range = MultiDayRange(settings.CustomStartDate.Value, settings.CustomEndDate.Value);
                return true;

            default:
                error = $"Modo de filtro de data não suportado: {settings.Mode}";
                return false;
        }
    }

    /// <summary>
    /// True when a file with the given capture date belongs in the selection. A <c>null</c>
    /// range (the "all dates" preset) matches everything, as does a file with no detectable
    /// date (rather than silently dropping undated files).
    /// </summary>
    public static bool Matches(DateRange? range, DateTime? fileDate)
    {
        if (range is null)
        {
            return true;
        }

        if (fileDate is null)
        {
            return true;
        }

        return fileDate.Value >= range.StartInclusive && fileDate.Value < range.EndExclusive;
    }

    private static DateRange DayRange(DateOnly day)
    {
        return MultiDayRange(day, day);
    }

    private static DateRange MultiDayRange(DateOnly start, DateOnly end)
    {
        return new DateRange(
            start.ToDateTime(TimeOnly.MinValue),
            end.AddDays(1).ToDateTime(TimeOnly.MinValue));
    }
}
