namespace LorlaTro
{
    /// <summary>
    /// The value of a CLEANDOWN_* item: no clean down, or retention counted in days or in active days
    /// </summary>
    public enum CleanDownType
    {
        None,
        Days,
        ActiveDays,
    }
}
