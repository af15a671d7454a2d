namespace TAG08.Configure
{
    /// <summary>
    /// The log files that LogHelper writes, one file per value.
    /// </summary>
    public enum LogFile
    {
        Error,
        Exception
    }
}
