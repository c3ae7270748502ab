/*
 * Runs the ExportExcel broker end to end against the CSV-backed SmartObject stub, with the Orders
 * table written once to a temporary folder. Run plays the host's part and returns the single
 * result row. Workbook decodes that row's file value into an EPPlus package so tests can inspect
 * sheets, cells, styles and validations. Inputs use ';' between the fields of one export, '#'
 * between exports and '|' between lists. Errors are expected in the row's Result and ErrorMessage
 * columns, except for an unknown SmartObject, which throws.
 */
using System.Data;
using System.Xml.Linq;
using OfficeOpenXml;
using SolriVo.ExportExcel;
using SourceCode.SmartObjects.Services.ServiceSDK.Objects;
using Xunit;

public class ExportExcelTests
{
    /// <summary>
    /// Runs before any test uses Run. Setting SMARTOBJECTS_DIR for the process points the stub's
    /// GetSmartObject at this Orders.csv. Order 3 has an empty Amount, which the stub turns into
    /// DBNull. Only orders 3 and 4 are from Durand in the South.
    /// </summary>
    static ExportExcelTests()
    {
        var store = Directory.CreateTempSubdirectory().FullName;
        Environment.SetEnvironmentVariable("SMARTOBJECTS_DIR", store);
        File.WriteAllText(Path.Combine(store, "Orders.csv"), """
            Id,Client,Order_Date,Amount,Status,Region,Urgent
            1,Durand,2026-01-15,1250.5,Open,North,true
            2,Martin,2026-02-03,980,Paid,South,false
            3,Durand,2026-02-20,,Open,South,false
            4,Durand,2026-03-11,75,Paid,South,true
            """);
    }

    /// <summary>Does what the K2 server does: settings, schema, inputs (name, value pairs over
    /// these defaults), Execute; returns the bound row.</summary>
    static DataRow Run(params string[] pairs)
    {
        var broker = new ExportExcel();
        // The settings are assigned only after GetConfigSection, whose output lists them. The
        // stub's configuration indexer looks a setting up by name and throws for one not yet
        // added.
        broker.GetConfigSection();
        broker.Service.ServiceConfiguration[Constants.HostServerName] = "localhost";
        broker.Service.ServiceConfiguration[Constants.HostServerPort] = "5555";
        // ServiceObjects[0] is read only after DescribeSchema. The stub's collection starts empty,
        // so the object exists only once the broker has added it.
        broker.DescribeSchema();
        var so = broker.Service.ServiceObjects[0];
        string[] defaults = { Constants.SmoName, "Orders", Constants.MethodName, "GetList", Constants.FieldsProp, "Id;Client" };
        // Defaults come first and Chunk(2) makes name, value pairs. A later pair for the same name
        // therefore overwrites a default: FieldsProp, "Order_Date;Id" replaces Id;Client.
        var inputs = defaults.Concat(pairs).Chunk(2);
        foreach (var pair in inputs)
        {
            // A file input takes the raw string as its Content and leaves FileName unset.
            if (so.Properties[pair[0]] is FileProperty file)
                file.Content = pair[1];
            else
                so.Properties[pair[0]].Value = pair[1];
        }
        broker.Execute();
        // The package succeeds even in the error cases below, which report failure only in the
        // result row.
        Assert.True(broker.ServicePackage.IsSuccessful);
        // Single fails the test unless Execute bound exactly one row.
        return so.Properties.ResultTable.Rows.Cast<DataRow>().Single();
    }

    static ExcelPackage Workbook(DataRow row)
    {
        // The file value is XML with name and content elements; content holds the Base64 workbook.
        var content = (string)XElement.Parse((string)row[Constants.FileProp]).Element("content");
        return new ExcelPackage(new MemoryStream(Convert.FromBase64String(content)));
    }

    [Fact]
    public void BothSettingsAreRequired()
    {
        var settings = XElement.Parse(new ExportExcel().GetConfigSection()).Elements("setting");
        Assert.Equal(new[] { Constants.HostServerName, Constants.HostServerPort }, settings.Select(s => (string)s.Attribute("name")));
        Assert.All(settings, s => Assert.True((bool)s.Attribute("required")));
    }

    [Fact]
    public void SchemaDescribesTheExportListMethod()
    {
        var method = XElement.Parse(new ExportExcel().DescribeSchema()).Descendants("method").Single();
        Assert.Equal(Constants.Export, (string)method.Attribute("name"));
        Assert.Equal("List", (string)method.Attribute("type"));
        Assert.Equal(19, method.Elements("input").Count());
        Assert.Contains(Constants.CodesProp, method.Elements("input").Select(e => e.Value));
        // Return properties are checked in order: result, error message, file.
        Assert.Equal(new[] { Constants.Result, Constants.ErrorMessage, Constants.FileProp }, method.Elements("return").Select(e => e.Value));
    }

    [Fact]
    public void OneExportWritesTheAskedRowsAndColumns()
    {
        // With fields Id;Client, positions C;A put Id in column C headed Number and Client in
        // column A headed Customer. The Client=Durand filter and Region=South parameter leave
        // orders 3 and 4.
        var row = Run(Constants.PositionsProp, "C;A", Constants.DisplayFieldNames, "Number;Customer",
            Constants.FilterKeys, "Client", Constants.FilterValues, "Durand",
            Constants.MethodParametersKeys, "Region", Constants.MethodParametersValues, "South",
            Constants.DataSheetName, "Orders", Constants.ExportFileName, "Report");

        Assert.Equal(true, row[Constants.Result]);
        // The .xlsx extension is added to ExportFileName.
        Assert.Equal("Report.xlsx", (string)XElement.Parse((string)row[Constants.FileProp]).Element("name"));
        var ws = Workbook(row).Workbook.Worksheets.Single();
        Assert.Equal("Orders", ws.Name);
        Assert.Equal("A1:C3", ws.Dimension.Address);
        // Column B, skipped by the positions, holds only a header cell. No B2 or B3 exists, so the
        // address list leaves them out.
        Assert.Equal(new[] { "A1", "B1", "C1", "A2", "C2", "A3", "C3" }, ws.Cells["A1:C3"].Select(c => c.Address));
        // The gap column is headed Column1, and ids stay strings because the stub types every
        // column as text.
        Assert.Equal(new object[] { "Customer", "Column1", "Number", "Durand", "3", "Durand", "4" }, ws.Cells["A1:C3"].Select(c => c.Value));
    }

    [Fact]
    public void SeveralExportsFillOneSheetEach()
    {
        // '#' splits the inputs into two exports of Orders with one field each. The sheet names
        // pair with the exports in order.
        var row = Run(Constants.SmoName, "Orders#Orders", Constants.MethodName, "GetList#GetList",
            Constants.FieldsProp, "Id#Client", Constants.DataSheetName, "Ids#Clients");

        var sheets = Workbook(row).Workbook.Worksheets;
        Assert.Equal(new[] { "Ids", "Clients" }, sheets.Select(s => s.Name));
        Assert.Equal("1", sheets["Ids"].Cells["A2"].Value);
        Assert.Equal("Durand", sheets["Clients"].Cells["A2"].Value);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void TemplateKeepsItsSheetsAndReplacesTheDataSheet(bool wrapped)
    {
        var template = new ExcelPackage();
        template.Workbook.Worksheets.Add("Cover").Cells["A1"].Value = "kept";
        template.Workbook.Worksheets.Add("Orders").Cells["A1"].Value = "old";
        var content = Convert.ToBase64String(template.GetAsByteArray());
        // The template is accepted either as bare Base64 or wrapped in files/file XML with name
        // and content, as the two cases check.
        if (wrapped)
            content = $"<files><file><name>t.xlsx</name><content>{content}</content></file></files>";

        var sheets = Workbook(Run(Constants.TemplateFile, content, Constants.DataSheetName, "Orders")).Workbook.Worksheets;
        // The template's sheets keep their order, and the Orders data sheet is reused rather than
        // added.
        Assert.Equal(new[] { "Cover", "Orders" }, sheets.Select(s => s.Name));
        Assert.Equal("kept", sheets["Cover"].Cells["A1"].Value);
        // The old A1 value gives way to the Id header.
        Assert.Equal("Id", sheets["Orders"].Cells["A1"].Value);
    }

    /// <summary>
    /// Each case gives the message start, then the inputs. The cases are mismatched key and value
    /// counts, a filter key absent from Orders, a method parameter absent from GetList, and two
    /// exports with one sheet name.
    /// </summary>
    [Theory]
    [InlineData("Number of filter keys (2) != number of filter values (1)", Constants.FilterKeys, "Client;Status", Constants.FilterValues, "Durand")]
    [InlineData("Number of method parameters keys (2) != number of method parameters values (1)", Constants.MethodParametersKeys, "Client;Status", Constants.MethodParametersValues, "Durand")]
    [InlineData("Property not found : Colour", Constants.FilterKeys, "Colour", Constants.FilterValues, "Red")]
    [InlineData("Error : The given key 'Colour' was not present", Constants.MethodParametersKeys, "Colour", Constants.MethodParametersValues, "Red")]
    [InlineData("Number of datasheets is not enough", Constants.SmoName, "Orders#Orders", Constants.MethodName, "GetList#GetList", Constants.FieldsProp, "Id#Id", Constants.DataSheetName, "Only")]
    public void ErrorsAreReportedInTheResult(string error, params string[] inputs)
    {
        var row = Run(inputs);
        // StartsWith allows text after the expected start, such as the rest of .NET's
        // KeyNotFoundException message for the unknown parameter.
        Assert.StartsWith(error, (string)row[Constants.ErrorMessage]);
        // Result is false even though Run saw IsSuccessful true.
        Assert.Equal(false, row[Constants.Result]);
    }

    [Fact]
    public void UnknownSmartObjectFailsTheCall()
    {
        // An unknown SmartObject gives no result row: an exception leaves Run and its message must
        // name Missing. The stub's GetSmartObject throws when the CSV file is absent.
        Assert.Contains("Missing", Assert.ThrowsAny<Exception>(() => Run(Constants.SmoName, "Missing")).Message);
    }

    [Fact]
    public void DateFormatLandsOnTheDateColumn()
    {
        // Order_Date goes to column C and Id to A, so the date format has to follow the field
        // rather than the first column.
        var ws = Workbook(Run(Constants.FieldsProp, "Order_Date;Id", Constants.PositionsProp, "C;A")).Workbook.Worksheets.Single();
        Assert.Equal("dd/mm/yyyy", ws.Cells["C2"].Style.Numberformat.Format);
        Assert.NotEqual("dd/mm/yyyy", ws.Cells["A2"].Style.Numberformat.Format);
    }

    [Fact]
    public void AmountFormatLandsOnTheAmountColumnOfItsOwnExport()
    {
        // The first export puts Amount in B and Id in A. The second, with nothing after '#' in the
        // positions, exports Client alone.
        var sheets = Workbook(Run(Constants.SmoName, "Orders#Orders", Constants.MethodName, "GetList#GetList",
            Constants.FieldsProp, "Amount;Id#Client", Constants.PositionsProp, "B;A#", Constants.DataSheetName, "Amounts#Clients")).Workbook.Worksheets;
        // ###0 lands only on Amount's column B, and not on the Clients sheet, whose export has no
        // Amount.
        Assert.Equal(new[] { "General", "###0" }, new[] { "A2", "B2" }.Select(a => sheets["Amounts"].Cells[a].Style.Numberformat.Format));
        Assert.Equal(new[] { "General", "General" }, new[] { "A2", "B2" }.Select(a => sheets["Clients"].Cells[a].Style.Numberformat.Format));
    }

    [Fact]
    public void EmptyListGivesTheHeaderRow()
    {
        // No order has client Nobody, so the list is empty.
        var row = Run(Constants.FieldsProp, "Order_Date;Amount", Constants.FilterKeys, "Client", Constants.FilterValues, "Nobody");
        Assert.Equal(true, row[Constants.Result]);
        var ws = Workbook(row).Workbook.Worksheets.Single();
        // An empty list still yields the header row of field names, with Result true.
        Assert.Equal("A1:B1", ws.Dimension.Address);
        Assert.Equal(new object[] { "Order_Date", "Amount" }, ws.Cells["A1:B1"].Select(c => c.Value));
    }

    [Fact]
    public void DataTypesGiveTypedColumns()
    {
        // Type letters pair with the fields by position: n number, d date, b boolean. They turn
        // the stub's strings into 1, 15 January 2026, 1250.5 and true.
        var ws = Workbook(Run(Constants.FieldsProp, "Id;Order_Date;Amount;Urgent", Constants.DataTypeList, "n;d;n;b")).Workbook.Worksheets.Single();
        Assert.Equal(new object[] { 1d, 1250.5d, true }, new[] { "A2", "C2", "D2" }.Select(a => ws.Cells[a].Value));
        Assert.Equal(new DateTime(2026, 1, 15), ws.Cells["B2"].GetValue<DateTime>());
        Assert.Equal("dd/mm/yyyy", ws.Cells["B2"].Style.Numberformat.Format);
    }

    [Fact]
    public void PasswordProtectsAndLeavesOnlyReadOnlyColumnsLocked()
    {
        // The Some sheet holds Id;Client with column B read-only. The All sheet holds Id, with no
        // read-only columns after '#'.
        var sheets = Workbook(Run(Constants.SmoName, "Orders#Orders", Constants.MethodName, "GetList#GetList", Constants.FieldsProp, "Id;Client#Id",
            Constants.DataSheetName, "Some#All", Constants.ProtectionPassword, "secret", Constants.RoColls, "B#")).Workbook.Worksheets;
        Assert.All(sheets, ws => Assert.True(ws.Protection.IsProtected));
        // With read-only columns given, only those stay locked. A2, and even C9 outside the data,
        // are unlocked while B2 is locked.
        Assert.Equal(new[] { false, true, false }, new[] { "A2", "B2", "C9" }.Select(a => sheets["Some"].Cells[a].Style.Locked));
        // With no read-only columns listed, cells keep Excel's default lock.
        Assert.True(sheets["All"].Cells["A2"].Style.Locked);
    }

    [Fact]
    public void DropDownListsLandOnTheirColumns()
    {
        // '|' separates one list per column and ';' the values within it, so A gets x,y and C gets
        // p,q,r.
        var ws = Workbook(Run(Constants.PositionsDDL, "A;C", Constants.ValuesDDL, "x;y|p;q;r")).Workbook.Worksheets.Single();
        // Each list covers its column from row 2 to 1048576, Excel's last row, leaving the header
        // free.
        Assert.Equal(new[] { "A2:A1048576 x,y", "C2:C1048576 p,q,r" },
            ws.DataValidations.Cast<OfficeOpenXml.DataValidation.Contracts.IExcelDataValidationList>().Select(v => v.Address.Address + " " + string.Join(",", v.Formula.Values)));
    }

    [Fact]
    public void ColumnLettersAndListsAreParsed()
    {
        // A digit string is taken as the number itself. Letters count in base 26 from A=1, so AB
        // is 1*26 + 2 = 28.
        Assert.Equal(new[] { 3, 3, 28 }, new[] { "3", "C", "AB" }.Select(ExportExcel.ExcelLetterToNumber));
        Assert.Equal(new[] { new[] { "a", "b" }, new[] { "c" } }, ExportExcel.ParceTwoDimentionalArray("a;b|c"));
        // An empty string gives one list holding one empty string, not an empty array.
        Assert.Equal(new[] { new[] { "" } }, ExportExcel.ParceTwoDimentionalArray(""));
    }
}
