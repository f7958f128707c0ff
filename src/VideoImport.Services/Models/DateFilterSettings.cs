/*
 * Holds a date filter mode with optional custom start and end dates; Clone copies all three values
 * into a new instance.
 */
using System;

namespace VideoImport.Models;

public class DateFilterSettings
{
    public DateFilterMode Mode { get; set; }

    public DateOnly? CustomStartDate { get; set; }

    public DateOnly? CustomEndDate { get; set; }

    public DateFilterSettings Clone() => new()
    {
        Mode = Mode,
        CustomStartDate = CustomStartDate,
        CustomEndDate = CustomEndDate
    };
}
