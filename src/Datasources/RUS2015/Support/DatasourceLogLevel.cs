/*
 * Lists the log levels, which the COM adapter sends as integers from All 0 to Warning 4.
 */
namespace BravaLor.Datasources.RUS2015.Support
{
    public enum DatasourceLogLevel
    {
        All,
        Verbose,
        Debug,
        Info,
        Warning
    }
}
