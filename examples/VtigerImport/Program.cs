// Does the Delphi CTI host's part: creates the vTiger datasource, prints its events,
// and calls it in the host's order until every record is read.
using BravaLor.Datasources.Vtiger.DelphiComDll;
using System;
using Newtonsoft.Json;

// Url, UserName and AccessKey are required; the optional fourth argument sets the portion size.
if (args.Length < 3)
{
    Console.WriteLine("usage: VtigerImport <Url> <UserName> <AccessKey> [Portion]");
    return 1;
}
int portion = args.Length > 3 ? int.Parse(args[3]) : 5;

var datasource = new VtigerDatasourceDelphiComDll();
datasource.OnLog += (logLevel, message) => Console.WriteLine("log {0}: {1}", logLevel, message);
datasource.OnProgressInfo += (description, progress, totalRecords) =>
    Console.WriteLine("progress: {0} {1} of {2}", description, progress, totalRecords);

// FullImport is always passed as true here.
Console.WriteLine("Initialize: " + datasource.Initialize(
    JsonConvert.SerializeObject(new { Url = args[0], UserName = args[1], AccessKey = args[2] }), true));
Console.WriteLine("AutoCreateFields: " + datasource.AutoCreateFields());
Console.WriteLine("GetTotalRecords: " + datasource.GetTotalRecords());
datasource.PrepareForRead();
Console.WriteLine("GetInfo: " + datasource.GetInfo(@"{""Resource"":""info""}"));
// Keep reading until the datasource reports that it has handed out everything.
while (!datasource.FinishedReading)
    Console.WriteLine("ReadNextData: " + datasource.ReadNextData(portion));
datasource.FinalizeDatasource();
return 0;
