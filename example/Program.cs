// Does the K2 server's part: loads the broker, hands it its settings and the Export inputs given
// as Name=Value arguments, runs Export and writes the workbook that it returns.
using System.Xml.Linq;
using SolriVo.ExportExcel;
using SourceCode.SmartObjects.Services.ServiceSDK.Objects;

// Arguments named after the two host server settings go into the service configuration, and every
// other Name=Value pair sets a property of the first service object. With no arguments it prints
// the settings and schema XML and stops. A file property gets the file's name and Base64 content.
// The result row's file value, XML with name and content, is decoded back to disk.
var broker = new ExportExcel();
var config = broker.GetConfigSection();
// A count of 2 keeps any further '=' in the value, so Filter=a=b gives the value a=b.
var pairs = args.Select(arg => arg.Split('=', 2)).ToList();
var settings = pairs.Where(pair => pair[0] == Constants.HostServerName || pair[0] == Constants.HostServerPort).ToList();
foreach (var pair in settings)
    broker.Service.ServiceConfiguration[pair[0]] = pair[1];
var schema = broker.DescribeSchema();
if (args.Length == 0)
{
    Console.WriteLine(config);
    Console.WriteLine(schema);
    return 0;
}

var so = broker.Service.ServiceObjects[0];
foreach (var pair in pairs.Except(settings))
{
    if (so.Properties[pair[0]] is FileProperty file)
    {
        file.FileName = Path.GetFileName(pair[1]);
        file.Content = Convert.ToBase64String(File.ReadAllBytes(pair[1]));
    }
    else
        so.Properties[pair[0]].Value = pair[1];
}
try
{
    broker.Execute();
}
catch (Exception ex)
{
    Console.WriteLine($"Export failed: {ex.Message}");
    // Only an exception from Execute gives exit code 1. Errors reported in the result row still
    // end with 0.
    return 1;
}

var row = so.Properties.ResultTable.Rows[0];
Console.WriteLine($"{Constants.Result}: {row[Constants.Result]}");
Console.WriteLine($"{Constants.ErrorMessage}: {row[Constants.ErrorMessage]}");
// A row without a file holds DBNull, which is not a string, so nothing is written.
if (row[Constants.FileProp] is string value)
{
    var xml = XElement.Parse(value);
    var path = Path.GetFullPath((string)xml.Element("name"));
    File.WriteAllBytes(path, Convert.FromBase64String((string)xml.Element("content")));
    Console.WriteLine($"Written: {path}");
}
return 0;
