/*
 * Declares an IDispatch-only event interface whose two methods, at DISPIDs 1 and 2, match the log
 * and progress delegates' parameters.
 */
using System.Runtime.InteropServices;

namespace BravaLor.Datasources.DelphiComDll.Interface
{
    [
    ComVisible(true),
    Guid("427512A5-BA16-48C1-A150-2A671345BFDD"),
    InterfaceType(ComInterfaceType.InterfaceIsIDispatch)
    ]
    public interface IDatasourceDelphiComDllEvents
    {
        [DispId(1)]
        void OnLog(int LogLevel, string Message);

        [DispId(2)]
        void OnProgressInfo(string Description, int Progress, int TotalRecords);
    }
}
