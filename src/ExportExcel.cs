/*
 * Exposes a SmartObject service with one List method that runs list methods of other SmartObjects
 * and writes their rows into sheets of a single Excel workbook, returned as a base64 file
 * property. GetConfigSection adds the host and port settings that ConnectK2 reads when Execute
 * opens its connection, and DescribeSchema declares the properties and the method. Execute splits
 * its '#'-separated inputs into one export per source SmartObject, sets filters and parameters on
 * each call, and maps the returned fields to sheet columns through ParceTwoDimentionalArray and
 * ExcelLetterToNumber. Each export adds a sheet to one workbook, created blank or from a template,
 * and the result, error text and file go back through the result table.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using OfficeOpenXml;
using SourceCode.Hosting.Client.BaseAPI;
using SourceCode.SmartObjects.Client;
using SourceCode.SmartObjects.Services.ServiceSDK;
using SourceCode.SmartObjects.Services.ServiceSDK.Objects;
using SourceCode.SmartObjects.Services.ServiceSDK.Types;
using System.Globalization;

namespace SolriVo.ExportExcel
{
	public class ExportExcel : ServiceAssemblyBase
	{
        public override string GetConfigSection()
        {
            // Add parameters
            this.Service.ServiceConfiguration.Add(Constants.HostServerName, true, "");
            // Both settings are added as required with an empty default, and ConnectK2 reads them
            // back by the same keys.
            this.Service.ServiceConfiguration.Add(Constants.HostServerPort, true, "");
            return base.GetConfigSection();
        }

		public override string DescribeSchema()
		{    
            #region ValrolioExport        

            // Only one service object is declared, so Execute can take it as the first in the
            // collection.
            var soValrolioExport = new ServiceObject(Constants.ServiceInstanceName)
            {
                Active = true,
                MetaData = new MetaData(Constants.ServiceInstanceDisplayName, Constants.ServiceInstanceDisplayName)
            };

            var valrolioExportProperties = new Dictionary<string, SoType>
                    {
                        {Constants.Result, SoType.Boolean},
                        {Constants.ErrorMessage, SoType.Default},

                        {Constants.SmoName, SoType.Text},
                        {Constants.MethodName, SoType.Text},
                        {Constants.FieldsProp, SoType.Text},
                        {Constants.PositionsProp, SoType.Text},                        
                        {Constants.CodesProp, SoType.Text},
                        {Constants.ValuesProp, SoType.Text},
                        {Constants.FileProp, SoType.File},
                        {Constants.DisplayFieldNames, SoType.Text},                        
                        {Constants.FilterKeys, SoType.Text},
                        {Constants.FilterValues, SoType.Text},
                        {Constants.MethodParametersKeys, SoType.Text},
                        {Constants.MethodParametersValues, SoType.Text},
                        {Constants.RoColls, SoType.Text},                                                                      
                        {Constants.ProtectionPassword, SoType.Default},                        
                        {Constants.ExportFileName, SoType.Default},                        
                        {Constants.PositionsDDL,SoType.Default},
                        {Constants.ValuesDDL,SoType.Text},
                        {Constants.TemplateFile,SoType.File},  
                        {Constants.DataSheetName,SoType.Text},
                        {Constants.DataTypeList,SoType.Text},
                    };

            // Each property's display name is its own key, so the hint texts in the constants
            // appear as the property names.
            foreach (var prop in valrolioExportProperties)
            {
                soValrolioExport.Properties.Create(
                    new Property(prop.Key)
                    {
                        SoType = prop.Value,
                        MetaData = new MetaData(prop.Key, string.Empty)
                    });
            }

            var exportMethods = new Dictionary<string, MethodType>
                    {
                        {Constants.Export, MethodType.List},
                    };

            foreach (var method in exportMethods)
            {
                soValrolioExport.Methods.Create(
                    new Method(method.Key)
                    {
                        Type = method.Value,
                        MetaData = new MetaData(method.Key, string.Empty)
                    });
            }

            string[] arrValrolioExportInputFields = {
                                           Constants.SmoName,
                                           Constants.MethodName,
                                           Constants.FieldsProp,
                                           Constants.PositionsProp,
                                           Constants.CodesProp,
                                           Constants.ValuesProp,                                           
                                           Constants.DisplayFieldNames,
                                           Constants.FilterKeys,
                                           Constants.FilterValues,
                                           Constants.MethodParametersKeys,
                                           Constants.MethodParametersValues,
                                           Constants.RoColls,                                     
                                           Constants.ProtectionPassword,                                            
                                           Constants.ExportFileName,                                            
                                           Constants.PositionsDDL,
                                           Constants.ValuesDDL,
                                           Constants.TemplateFile,
                                           Constants.DataSheetName,
                                           Constants.DataTypeList,
                                       };
            // Input properties are added by name, while the return properties below are added as
            // Property objects; Result, error message and file are output only.
            foreach (var proper in arrValrolioExportInputFields)
            {
                soValrolioExport.Methods[Constants.Export].InputProperties.Add(proper);
            }

                string[] arrValrolioExportOutputFields = {
                                       Constants.Result,
                                       Constants.ErrorMessage,
                                       Constants.FileProp,
                                      };
                foreach (var proper in arrValrolioExportOutputFields)
                {
                    soValrolioExport.Methods[Constants.Export].ReturnProperties.Add(soValrolioExport.Properties[proper]);
                }

                this.Service.ServiceObjects.Create(soValrolioExport);
			
				return (base.DescribeSchema());
            
            #endregion
		}

        /// <summary>
        /// Multi-value inputs are split on '#' into one entry per export, and entry i of each list
        /// belongs to export i. Within an entry, ParceTwoDimentionalArray splits on '|' then ';',
        /// and only the first '|' group is used, except by the drop-down lists' values (one group a list).
        /// </summary>
        public override void Execute()
        {
            // Declared outside the try so the catch can close the connection if one was opened.
            SmartObjectClientServer server = null;
            try
            {
                ServiceObject so = Service.ServiceObjects[0];
                // Only the first method's name is read; it picks the branch below.
                string methodName = so.Methods[0].Name;

                server = this.ConnectK2();
                // The result table is set up before any output property is written and is bound
                // after all exports have run.
                so.Properties.InitResultTable();

                if (methodName == Constants.Export)
                {
                    ExcelPackage excelPackage = null; MemoryStream mstm = null;
                    // One export per '#' entry in the source SMO names, and a null value gives
                    // zero exports; e.g. "Orders#Clients" gives 2. The other lists are indexed by
                    // the same i, so those that are given need at least as many entries.
                    int exportNumber = (so.Properties[Constants.SmoName].Value == null) ? 0 : so.Properties[Constants.SmoName].Value.ToString().Split('#').Count();

                    var smoNames = Convert.ToString(so.Properties[Constants.SmoName].Value).Split('#');
                    // Spaces are removed, so a method name typed with spaces is looked up without
                    // them.
                    var methodNames = Convert.ToString(so.Properties[Constants.MethodName].Value).Replace(" ", "").Split('#');

                    var fields = Convert.ToString(so.Properties[Constants.FieldsProp].Value).Split('#');
                    // Optional lists become null when empty, and the loop then falls back to a
                    // per-export default.
                    var positions = (string.IsNullOrEmpty(so.Properties[Constants.PositionsProp].Value?.ToString())) ? null : Convert.ToString(so.Properties[Constants.PositionsProp].Value).Split('#');
                    var filterKeys = (string.IsNullOrEmpty(so.Properties[Constants.FilterKeys].Value?.ToString())) ? null : Convert.ToString(so.Properties[Constants.FilterKeys].Value).Split('#');
                    var filterValues = (string.IsNullOrEmpty(so.Properties[Constants.FilterValues].Value?.ToString())) ? null : Convert.ToString(so.Properties[Constants.FilterValues].Value).Split('#');
                    var displayFieldsItems = (string.IsNullOrEmpty(so.Properties[Constants.DisplayFieldNames].Value?.ToString())) ? null : Convert.ToString(so.Properties[Constants.DisplayFieldNames].Value).Split('#');
                    var dataTypeLists = (string.IsNullOrEmpty(so.Properties[Constants.DataTypeList].Value?.ToString())) ? null : Convert.ToString(so.Properties[Constants.DataTypeList].Value).ToLower().Split('#');
                    var dataSheetFileNames = Convert.ToString(so.Properties[Constants.DataSheetName].Value).Split('#');
                    var password = Convert.ToString(so.Properties[Constants.ProtectionPassword].Value);
                    // When no drop-down positions are given, there is one empty entry per export,
                    // so indexing by i needs no null check.
                    var ddlPositions = (string.IsNullOrEmpty(so.Properties[Constants.PositionsDDL].Value?.ToString())) ? Enumerable.Repeat("", exportNumber).ToArray() : Convert.ToString(so.Properties[Constants.PositionsDDL].Value).Split('#');
                    var ddlValues = Convert.ToString(so.Properties[Constants.ValuesDDL].Value).Split('#');
                    var roColls = (string.IsNullOrEmpty(so.Properties[Constants.RoColls].Value?.ToString())) ? Enumerable.Repeat("", exportNumber).ToArray() : Convert.ToString(so.Properties[Constants.RoColls].Value).Split('#');

                    for (int i = 0; i < exportNumber; ++i)
                    {
                        string smoName = smoNames[i];
                        string methodName1 = methodNames[i];
                        
                        // Only the first '|' group is used; e.g. "Name;Amount" gives
                        // [["Name","Amount"]].
                        var inputsColumn = ParceTwoDimentionalArray(fields[i]);  

                        // ищем колонки с выборкой данных
                        var position = (positions == null) ? "" : positions[i];
                        if (string.IsNullOrEmpty(position) && inputsColumn.Count != 0)
                        {
                            // With fields "Name;Date;Amount" and no positions, the positions
                            // become "1;2;3", so the fields fill columns A to C in order.
                            position = string.Join(";", Enumerable.Range(1, inputsColumn[0].Length).ToArray());
                        }
                        // преплюсквакаем её в список столбцов
                        var outputsColumn = ParceTwoDimentionalArray(position);

                        // ищем filters
                        var filterParams = new Dictionary<string, string>();
                        // A list that is not given counts as one empty entry. So keys
                        // "Status;Region" with no values compare 2 with 1 and stop all remaining
                        // exports.
                        var tfilterKeys = (filterKeys == null) ? new[] { "" } : filterKeys[i].Split(';');
                        var tfilterValues = (filterValues == null) ? new[] { "" } : filterValues[i].Split(';');

                        if (tfilterKeys.Length != tfilterValues.Length)
                        {
                            so.Properties[Constants.ErrorMessage].Value = string.Format("Number of filter keys ({0}) != number of filter values ({1})", tfilterKeys.Length, tfilterValues.Length);
                            so.Properties[Constants.Result].Value = false;
                            break;
                        }

                        for (int j = 0; j < tfilterKeys.Length; j++)
                        {
                            // A repeated filter name makes Dictionary.Add throw, which reaches the
                            // outer catch and is rethrown.
                            filterParams.Add(tfilterKeys[j], tfilterValues[j]);
                        }

                        // ищем method input parameters
                        var parameters = new Dictionary<string, string>();
                        // Parameter names and values are not split on '#', so every export uses
                        // the same set. Empty inputs give one empty key, which is skipped when the
                        // parameters are set.
                        var methodProporties = Convert.ToString(so.Properties[Constants.MethodParametersKeys].Value).Split(';');
                        var methodPropValues = Convert.ToString(so.Properties[Constants.MethodParametersValues].Value).Split(new char[] { ';' }, StringSplitOptions.None);

                        if (methodProporties.Length != methodPropValues.Length)
                        {
                            
                            // Keys and values are joined with '|' and the raw input is appended,
                            // so the user can see where the ';' split went wrong.
                            string errorMessage = string.Format("Number of method parameters keys ({0}) != number of method parameters values ({1}) \n", methodProporties.Length, methodPropValues.Length) + 
                            string.Format(" Keys : {0} \n", string.Join("|", methodProporties)) +
                            string.Format(" Values : {0} \n", string.Join("|", methodPropValues)) +
                            string.Format(" Raw values : {0}", so.Properties[Constants.MethodParametersValues].Value);
                            so.Properties[Constants.ErrorMessage].Value = errorMessage;
                            so.Properties[Constants.Result].Value = false;
                            break;
                        }
                        for (int j = 0; j < methodProporties.Length; j++)
                        {
                            parameters.Add(methodProporties[j], methodPropValues[j]);
                        }

                        // displayFields
                        var displayFields = (displayFieldsItems == null) ? "" : displayFieldsItems[i];
                        var displayInputFields = ParceTwoDimentionalArray(displayFields);
                        // With no headers given, the source field names are used as column
                        // headers.
                        if (string.IsNullOrEmpty(displayInputFields[0][0]))
                        {
                            displayInputFields = inputsColumn;
                        }

                        // Type codes were lowercased above, so "N" also means number.
                        var dataTypeList = (dataTypeLists == null) ? new[] { "" } : dataTypeLists[i].Split(';');                        

                        // запрос
                        SmartObject soInput = server.GetSmartObject(smoName);
                        soInput.MethodToExecute = methodName1;
                        foreach (var key in filterParams.Keys)
                        {
                            // Entries with an empty name or value are skipped, so the default
                            // single empty entry sets nothing.
                            if (!string.IsNullOrEmpty(key) && !string.IsNullOrEmpty(filterParams[key]))
                            {
                                try
                                {
                                    // Spaces in the filter name become underscores before the
                                    // input property is looked up.
                                    soInput.GetMethod(methodName1).InputProperties[key.Replace(" ", "_")].Value = filterParams[key];
                                }
                                catch (Exception ex)
                                {
                                    // The error is recorded and the other filters are still
                                    // set; the export then stops before its query.
                                    so.Properties[Constants.ErrorMessage].Value = string.Format(CultureInfo.CurrentCulture,"Property not found : {0} ", key);
                                    so.Properties[Constants.Result].Value = false;
                                }
                            }
                        }
                        try
                        {
                            foreach (var key in parameters.Keys)
                            {
                                if (!string.IsNullOrEmpty(key) && !string.IsNullOrEmpty(parameters[key]))
                                {
                                    // Parameter names also lose parentheses, besides having spaces
                                    // changed to underscores.
                                    soInput.GetMethod(methodName1).Parameters[key.Replace(" ", "_").Replace("(", "").Replace(")", "")].Value = parameters[key];
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            so.Properties[Constants.ErrorMessage].Value = "Error : " + ex.Message;
                            // The message lists every parameter the method declares, then only the
                            // first supplied value, because the loop below breaks after one.
                            foreach (SmartParameter para in soInput.GetMethod(methodName1).Parameters)
                            {
                                so.Properties[Constants.ErrorMessage].Value += "\n" + para.Name;
                            }
                            foreach (var val in parameters.Keys)
                            {
                                so.Properties[Constants.ErrorMessage].Value += "\n" + parameters[val];
                                break;
                            }
                            so.Properties[Constants.Result].Value = false;
                        }

                        // A filter or parameter that could not be set ends the exports here, as
                        // the other errors do, so no unfiltered list is exported.
                        if (false.Equals(so.Properties[Constants.Result].Value))
                            break;
                        // The list comes back as a DataTable whose columns are read below by
                        // source field name.
                        var valrolioOutput = server.ExecuteListDataTable(soInput);

                        string dataSheetFileName = "";
                        try
                        {
                            // A missing entry throws here and is turned into a message that ends
                            // the exports.
                            dataSheetFileName = dataSheetFileNames[i];
                        }
                        catch (Exception ex)
                        {
                            so.Properties[Constants.ErrorMessage].Value = string.Format("Number of datasheets is not enough, add DataSheet name to Data sheet name");
                            so.Properties[Constants.Result].Value = false;
                            break;
                        }                        

                        if (string.IsNullOrEmpty(dataSheetFileName))
                        {
                            dataSheetFileName = Constants.DataSheetNameDefaultName;
                        }

                        // The DataTable is named after the sheet.
                        var dt = new DataTable(dataSheetFileName);

                        var columnNames = new Dictionary<int, string>();
                        var columnTypes = new Dictionary<int, string>();
                        // Ends as the highest 1-based position, which sizes every row's value
                        // array.
                        int numberOfColumns = int.MinValue;
                        // j1 walks the fields in order, and j1d counts the date columns found so
                        // far.
                        int j1 = 0;
                        int j1d = 0;
                        // The amount column of this export; -1 while it has none.
                        int yPosition = -1;

                        // Sized to the number of headers, since at most one date column exists per
                        // header.
                        int[] dateColumnsNumber = new int[displayInputFields[0].Length];
                        foreach (var fieldName in outputsColumn[0])
                        {

                            // "C" and "3" both give column 3.
                            int columnPosition = ExcelLetterToNumber(fieldName);
                            numberOfColumns = (numberOfColumns < columnPosition) ? columnPosition : numberOfColumns;

                            // Keyed by 0-based sheet column, with the header at the same index j1.
                            // Positions therefore pair with headers in order and must not repeat,
                            // since Add throws on a duplicate key.
                            columnNames.Add(columnPosition - 1, displayInputFields[0][j1]);
                            // определяем формат date
                            if (displayInputFields[0][j1].ToLower().Contains("date"))
                            {
                                // The stored index is the field's sheet column (0-based), as the
                                // format range below expects.
                                dateColumnsNumber[j1d] = columnPosition - 1;
                                j1d++;
                            }
                            // монетизация
                            if (displayInputFields[0][j1].ToLower().Contains("montant") || displayInputFields[0][j1].ToLower().Contains("amount"))
                            {
                                // If several headers match, the last one wins, so only one column
                                // gets the amount format.
                                yPosition = columnPosition - 1;
                            }
                            // A missing or empty code gives "s". Any code other than n, d or b
                            // makes a string column; e.g. "n;;d" gives decimal, string, DateTime.
                            columnTypes.Add(columnPosition - 1, (dataTypeList.Length > j1 && !string.IsNullOrEmpty(dataTypeList[j1])) ? dataTypeList[j1] : "s");

                            j1++;
                        }

                        // Walks sheet columns from 0 until every named column is added, and fills
                        // gaps with unnamed columns. Positions "B;D" give placeholder, B,
                        // placeholder, D, which keeps each DataTable index equal to its sheet
                        // column.
                        for (int j2 = 0, j3 = 0; j3 != columnNames.Keys.Count; j2++)
                        {
                            if (columnNames.Keys.Contains(j2))
                            {
                                dt.Columns.Add(columnNames[j2], columnTypes[j2] == "n" ? typeof(decimal) : columnTypes[j2] == "d" ? typeof(DateTime) : columnTypes[j2] == "b" ? typeof(bool) : typeof(string));
                                j3++;
                            }
                            else
                            {
                                // The placeholder keeps later indexes aligned; no value is written
                                // to it.
                                dt.Columns.Add("");
                            }
                        }

                        var rowCount = valrolioOutput.Rows.Count;
                        foreach (DataRow row in valrolioOutput.Rows)
                        {
                            // Unmapped slots stay null, so those cells are left empty.
                            var values = new object[numberOfColumns];
                            
                            for (int j1Column = 0; j1Column < inputsColumn[0].Length; j1Column++)
                            {
                                var SourceColumn = inputsColumn[0][j1Column];

                                var writePosition = ExcelLetterToNumber(outputsColumn[0][j1Column]) - 1;

                                // The source column is read by name, so a field missing from the
                                // list result makes the DataRow indexer throw.
                                values[writePosition] = row[SourceColumn];
                            }
                            dt.Rows.Add(values);
                        }
                        
                        #region ExcelExport

                        // The package is created on the first export only and reused. Each later
                        // export adds its sheet to the same workbook, and the template is read
                        // just once.
                        if (excelPackage == null)
                        {
                        if (so.Properties[Constants.TemplateFile].Value != null)
                        {
                            string content = (so.Properties[Constants.TemplateFile] as FileProperty).Content;
                            // When the file content comes wrapped in <files> XML, only the text
                            // between the <content> tags is kept; otherwise the whole content is
                            // taken as base64.
                            if (content.StartsWith("<files>"))
                            {
                                content = content.Replace("<content>", "µ").Replace("</content>", "¤");
                                content = content.Split('µ')[1].Split('¤')[0];
                            }
                            // The stream is kept so it can be disposed with the package after the
                            // loop.
                            mstm = new MemoryStream(Convert.FromBase64String(content));
                            excelPackage = new ExcelPackage(mstm);
                        }

                        // new creation
                        else
                        {
                            excelPackage = new ExcelPackage();
                        }
                }

                        // A sheet with the same name, from the template or an earlier export, is
                        // removed and then added afresh.
                        if (excelPackage.Workbook.Worksheets.Where(x => x.Name == dataSheetFileName).Count() > 0)
                        {
                            excelPackage.Workbook.Worksheets.Delete(dataSheetFileName);
                        }

                        var ws = excelPackage.Workbook.Worksheets.Add(dataSheetFileName);

                        // An empty list has no data row to format.
                        for (int j = 0; j < j1d && rowCount > 0; j++)
                        {
                            // Data rows run from 2 to rowCount+1 under the header row, and the
                            // 0-based index is shifted to 1-based; e.g. 3 rows in column index 1
                            // format B2:B4.
                            ws.Cells[2, dateColumnsNumber[j] + 1, rowCount + 1, dateColumnsNumber[j] + 1].Style.Numberformat.Format = "dd/mm/yyyy";
                        }
                        // монетизация
                        if (yPosition >= 0 && rowCount > 0)
                            ws.Cells[2, yPosition + 1, rowCount + 1, yPosition + 1].Style.Numberformat.Format = "###0";

                        // The DataTable's column names become row 1 and its rows follow from row
                        // 2.
                        ws.Cells["A1"].LoadFromDataTable(dt, true);

                        // Each drop-down position of this export gets the matching '|' group of values.
                        if (!string.IsNullOrEmpty(ddlPositions[i]))
                        {
                            // Positions "C;E" with values "Yes;No|Low;High" give C the list Yes/No
                            // and E the list Low/High; each position needs its own group.
                            var ddlLists = ParceTwoDimentionalArray(ddlValues[i]);
                            var ddlColumns = ddlPositions[i].Split(';');
                            for (int k = 0; k < ddlColumns.Length; k++)
                            {
                                int ddlColumn = ExcelLetterToNumber(ddlColumns[k]);
                                // The list applies from row 2 to the last row the sheet allows, so
                                // rows typed in later get the drop-down too.
                                var validation = ws.DataValidations.AddListValidation(ws.Cells[2, ddlColumn, ExcelPackage.MaxRows, ddlColumn].Address);
                                foreach (var ddlValue in ddlLists[k])
                                {
                                    validation.Formula.Values.Add(ddlValue);
                                }
                            }
                        }

                        // With read-only positions named, every other cell of the protected sheet is unlocked.
                        if (!string.IsNullOrEmpty(password))
                        {
                            // The same password protects the sheet of every export.
                            ws.Protection.SetPassword(password);
                            ws.Protection.IsProtected = true;
                            if (!string.IsNullOrEmpty(roColls[i]))
                            {
                                ws.Cells.Style.Locked = false;
                                foreach (var roColl in roColls[i].Split(';'))
                                {
                                    ws.Column(ExcelLetterToNumber(roColl)).Style.Locked = true;
                                }
                            }
                        }

                        // The whole workbook is saved after each export and overwrites the File
                        // property. The returned file therefore holds every sheet added so far,
                        // even when a later export stops the loop.
                        MemoryStream ms = new MemoryStream();                        
                        // сохранение
                        excelPackage.SaveAs(ms);

                        FileProperty cContent = so.Properties[Constants.FileProp] as FileProperty;
                        cContent.Content = Convert.ToBase64String(ms.ToArray());
                        string fileName = Convert.ToString(so.Properties[Constants.ExportFileName].Value);
                        // "Report" gives "Report.xlsx", and an empty name gives "Export.xlsx".
                        cContent.FileName = ((string.IsNullOrEmpty(fileName)) ? Constants.DataSheetNameDefaultName : fileName) + ".xlsx";
                        so.Properties[Constants.FileProp].Type = "File";

                        #endregion

                        // Set after each finished export, so a later error overwrites it with
                        // false.
                        so.Properties[Constants.Result].Value = true;
                    }
                    // Disposed once after the loop, because every export shares the package and
                    // its template stream.
                    excelPackage?.Dispose(); mstm?.Dispose();
                }
                // Results are bound only when no exception escapes. The outer catch writes to
                // stderr, closes the connection and rethrows, so the host reports the failure.
                so.Properties.BindPropertiesToResultTable();

                // Set even when Result is false, because those errors are reported through the
                // output properties rather than as a failure.
                this.ServicePackage.IsSuccessful = true;
                server.DeleteConnection();
            }
            catch (Exception ex)
            {
                // Each part of the exception is written on its own line before the connection is
                // closed and the exception rethrown.
                Console.Error.WriteLine("e.Message: " + ex.Message);
                Console.Error.WriteLine("e.Data: " + ex.Data);
                Console.Error.WriteLine("e.Source: " + ex.Source);
                Console.Error.WriteLine("e.StackTrace: " + ex.StackTrace);
                Console.Error.WriteLine("e.InnerException: " + ex.InnerException);
                server?.DeleteConnection();
                throw;
            }
        }

        public SmartObjectClientServer ConnectK2()
        {
            string host = Convert.ToString(this.Service.ServiceConfiguration[Constants.HostServerName]);
            // A port value that is not a number makes Convert.ToUInt32 throw before any connection
            // is tried.
            uint port = Convert.ToUInt32(this.Service.ServiceConfiguration[Constants.HostServerPort]);

            SCConnectionStringBuilder cs = new SCConnectionStringBuilder();
            cs.Host = host;
            cs.Port = port;
            // No user name or password is set; the connection uses integrated authentication as a
            // primary login.
            cs.IsPrimaryLogin = true;
            cs.Integrated = true;

            SmartObjectClientServer server = new SmartObjectClientServer();
            server.CreateConnection();
            // The connection is opened here and handed to the caller, which deletes it in Execute
            // on both the success path and the error path.
            server.Connection.Open(cs.ConnectionString);

            return server;
        }

        public static List<string[]> ParceTwoDimentionalArray(string input)
        {
            // "A;B|C" gives [["A","B"],["C"]], and an empty string gives [[""]], so the list is
            // never empty. A null input throws.
            string[] separated = input.Split('|');
            List<string[]> listOfArrays = new List<string[]>(separated.Length);
            for (int i = 0; i < separated.Length; i++)
            {
                listOfArrays.Add(separated[i].Split(';'));
            }

            return listOfArrays;
        }

        public static int ExcelLetterToNumber(string letter)
        {
            // check if input is a number
            int result;
            // A number is used as the column as it is; e.g. "3" gives 3.
            if (!int.TryParse(letter, out result))
            {                
                // Letters are read in base 26 with A as 1: "AB" gives 26*1 + 2 = 28, and lowercase
                // works the same after ToUpper.
                result = letter.ToUpper().Select
                            (l => char.ToUpper(l) - 64)
                            .Aggregate(0, (column, l) => 26 * column + l);
            }
            return result;           
        }
        
        public override void Extend()
        {
        }
    }
}
