namespace IxviVex
{
    /// <summary>The units ActLibrary.getTimeUnit reads from text such as "2 weeks".</summary>
    public enum TimeUnits
    {
        SECONDS,
        MINUTES,
        HOURS,
        DAYS,
        WEEKS,
        MONTHS,
        YEARS
    }
}
