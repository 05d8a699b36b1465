namespace IxviVex
{
    /// <summary>
    /// The units ActLibrary.getTimeUnit reads from their names, such as "weeks".
    /// </summary>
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
