/*
 * Publishes the Vtiger phone datasource as a COM class under the ProgId vTiger, with events raised
 * through IDatasourceDelphiComDllEvents. ClassInterfaceType.None means COM clients reach it only
 * through the interfaces the base adapter implements. All behaviour comes from
 * ConvertIDatasourceToDelphiComDll, which wraps a new VtigerSimpleDatasource.
 */
using BravaLor.Datasources.DelphiComDll;
using BravaLor.Datasources.DelphiComDll.Interface;
using BravaLor.Datasources.RUS2015.Interface;
using BravaLor.Datasources.Vtiger.RUS2015;
using System.Runtime.InteropServices;

namespace BravaLor.Datasources.Vtiger.DelphiComDll
{
    [
    ComVisible(true),
    Guid("0BB4F3BD-FC26-4FDD-BD2A-BDAAAEE9A289"),
    ClassInterface(ClassInterfaceType.None),
    ProgId("vTiger"),
    ComSourceInterfaces(typeof(IDatasourceDelphiComDllEvents))
    ]
    public class VtigerDatasourceDelphiComDll : ConvertIDatasourceToDelphiComDll
    {
        public VtigerDatasourceDelphiComDll() : base(new VtigerSimpleDatasource()) { }
    }
}
