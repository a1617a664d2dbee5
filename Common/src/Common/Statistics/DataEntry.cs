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
    /// What a count is of. The Chrome and Firefox parts count the same things under different names.
    /// </summary>
    public enum DataEntryUpdateType
    {
        TotalDelete, // retention and black list
        rule1 = TotalDelete,
        ThirdPartyBaseDomainDelete,
        rule2 = ThirdPartyBaseDomainDelete,
        ThirdPartyDelete, // third-party names
        rule3 = ThirdPartyDelete,
        ExpiryDelete,
        rule4 = ExpiryDelete,
        Unknown, // the last pass over all rows
        total = Unknown,
        error, // size found when analysing
        OverallTotal = error,
        saved, // size removed
        ActionRemove = saved,
    }
}
