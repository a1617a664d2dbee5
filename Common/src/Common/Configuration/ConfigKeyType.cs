namespace LorlaTro
{
    /// <summary>
    /// Config Key Type
    /// </summary>
    public enum ConfigKeyType
    {
        STRING,
        INT,
        BOOL,
        MULTISTRING,
        CLEANDOWN_FILE_REMOVE_TYPE,
        CLEANDOWN_HISTORY_REMOVE_TYPE,
        CLEANDOWN_COOKIE_REMOVE_TYPE,
    }
}
