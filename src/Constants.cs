/*
 * Holds the fixed strings shared by the service: configuration keys, the service object's name and
 * display name, the default sheet and file name, and the names of the SmartObject properties and
 * method. Each property string serves both as the key Execute looks up and as the name
 * DescribeSchema registers, so the hints written into them are what users see.
 */
namespace SolriVo.ExportExcel
{
    public class Constants
    {
        public const string SmartObjectsName = "SmartObjectsName";                
        /// <summary>
        /// These two keys are registered by GetConfigSection and read back by ConnectK2 to build
        /// the connection.
        /// </summary>
        public const string HostServerName = "Host Server Name";            
        public const string HostServerPort = "Host Server Port";       
        /// <summary>
        /// The system name of the single service object; the display name below becomes its
        /// metadata.
        /// </summary>
        public const string ServiceInstanceName = "CustomExcelExport";
        public const string ServiceInstanceDisplayName = "Custom Excel Export";
        /// <summary>
        /// Used both as the sheet name when none is given and as the file's base name when no
        /// export file name is set.
        /// </summary>
        public const string DataSheetNameDefaultName = "Export";
        

        /// <summary>
        /// Changing any value below renames the property, so callers that bind by the old text no
        /// longer match it.
        /// </summary>
        public const string SmoName = "Source SMO Name";
        public const string MethodName = "List method";
        public const string FieldsProp = "Fields to export (separate with ;)";
        public const string DisplayFieldNames = "Export fields headers (separate with ;)";
        public const string PositionsProp = "Export fields positions (A;B;C... or 1;2;3...)";
        public const string CodesProp = "Constant names";
        public const string ValuesProp = "Constant values";
        public const string FileProp = "File";
        public const string Result = "Result";
        public const string ExportFileName = "Export file name";        
        public const string ErrorMessage = "Error message";
        public const string FilterKeys = "Filters field  names (separate with ;)";
        public const string FilterValues = "Filters field values (separate with ;)";
        public const string RoColls = "Read only fields positions (separate with ;)";
        public const string ProtectionPassword = "Password protection (if no; keep empty)";
        public const string PositionsDDL = "Positions of drop down lists";
        public const string ValuesDDL = "Values of drop down lists (separate with | between drop down lists and ; between values)";
        public const string TemplateFile = "Template file";
        public const string DataSheetName = "Data sheet name";
        public const string DataTypeList = "Data type list ((t)ext; (n)umber; (d)ate; (b)oolean)";
        public const string MethodParametersKeys = "Method input parameters names (separate with ;)";
        public const string MethodParametersValues = "Method input parameters values (separate with ;)";
        public const string Export = "Export";
        public const string Import = "Advanced Import";
    }
}
