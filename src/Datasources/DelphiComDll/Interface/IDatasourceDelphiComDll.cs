/*
 * Declares the dual COM interface the host calls, so both vtable and IDispatch calls reach it. It
 * mirrors IDatasource with every object or collection result replaced by a JSON string, and it has
 * no events.
 */
using System.Runtime.InteropServices;

namespace BravaLor.Datasources.DelphiComDll.Interface
{
    [
    ComVisible(true),
    Guid("EDD8B2BF-4339-4DE8-8D22-F162466BF7EB"),
    InterfaceType(ComInterfaceType.InterfaceIsDual)
    ]
    public interface IDatasourceDelphiComDll
    {
        string Initialize(string JsonDatasourceSettings, bool FullImport);

        string AutoCreateFields();

        int GetTotalRecords();

        void PrepareForPreview(int PreviewSize);

        void PrepareForRead();

        string ReadNextData(int Portion);

        bool FinishedReading { get; }

        void FinalizeDatasource();

        string GetInfo(string JsonDatasourceGetInfoRequest);
    }
}
