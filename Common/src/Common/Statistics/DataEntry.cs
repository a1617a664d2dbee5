namespace LorlaTro
{
    /// <summary>
    /// The kinds of data counted
    /// </summary>
    public enum DataEntry
    {
        ChromeHistory,
        ChromeTemp,
        ChromeDOM,
        Cookie,
        FirefoxHistory,
        FirefoxCookies,
        firefoxTemp,
        firefoxDOM,
    }

    /// <summary>
    /// The databases whose sizes are counted
    /// </summary>
    public enum DbType
    {
        Chrome,
        cookies,
        FirefoxSQLite,
        details,
    }

    /// <summary>
    /// What a count is of; data collection writes these names in its Rule column
    /// </summary>
    public enum DataEntryUpdateType
    {
        TotalDelete, // retention and black list
        ThirdPartyBaseDomainDelete,
        ThirdPartyDelete, // third-party names
        ExpiryDelete,
        Unknown, // the last pass over all rows
        OverallTotal, // size found when analysing
        ActionRemove, // size removed
    }
}
