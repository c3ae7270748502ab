// Stand-in for the K2 server and SDK, which can't be had here: a SmartObject server that reads
// each SmartObject from the file <name>.csv in the folder named by SMARTOBJECTS_DIR (else the
// current folder). The first line holds the property names, then one row a line, comma-separated.
using System;
using System.Collections.ObjectModel;
using System.Data;
using System.IO;
using System.Linq;
using SourceCode.Hosting.Client.BaseAPI;

namespace SourceCode.Hosting.Client.BaseAPI
{
    public class SCConnectionStringBuilder
    {
        public string Host { get; set; }
        public uint Port { get; set; }
        public bool IsPrimaryLogin { get; set; }
        public bool Integrated { get; set; }

        public string ConnectionString
        {
            get { return string.Format("Host={0};Port={1};Integrated={2};IsPrimaryLogin={3}", Host, Port, Integrated, IsPrimaryLogin); }
        }
    }

    public class Connection
    {
        /// <summary>
        /// Open here only checks for a non-empty Host= entry and connects to nothing, whereas the
        /// K2 client's Open connects to the host server named in the string.
        /// </summary>
        public void Open(string connectionString)
        {
            if (!connectionString.Split(';').Any(pair => pair.StartsWith("Host=") && pair.Length > "Host=".Length))
                throw new ArgumentException("The connection string names no host: " + connectionString);
        }
    }
}

namespace SourceCode.SmartObjects.Client
{
    public class SmartObjectClientServer
    {
        public Connection Connection { get; private set; }

        public void CreateConnection() { Connection = new Connection(); }

        public void DeleteConnection() { Connection = null; }

        public SmartObject GetSmartObject(string name)
        {
            var path = Path.Combine(Environment.GetEnvironmentVariable("SMARTOBJECTS_DIR") ?? ".", name + ".csv");
            if (!File.Exists(path))
                throw new ArgumentException("SmartObject not found: " + name);
            return new SmartObject(name, path);
        }

        public DataTable ExecuteListDataTable(SmartObject smartObject)
        {
            var method = smartObject.GetMethod(smartObject.MethodToExecute);
            var lines = File.ReadAllLines(smartObject.Path).Where(line => line.Length > 0).Select(line => line.Split(',')).ToList();
            var conditions = method.InputProperties.Concat(method.Parameters).Where(p => p.Value != null)
                .Select(p => new { Column = Array.IndexOf(lines[0], p.Name), p.Value }).ToList();
            var table = new DataTable(smartObject.Name);
            foreach (var column in lines[0])
                table.Columns.Add(column, typeof(string));
            foreach (var cells in lines.Skip(1).Where(cells => conditions.All(c => cells[c.Column] == c.Value)))
                table.Rows.Add(cells.Select(cell => cell.Length == 0 ? (object)DBNull.Value : cell).ToArray());
            return table;
        }
    }

    public class SmartObject
    {
        readonly SmartMethod list;

        internal SmartObject(string name, string path)
        {
            Name = name;
            Path = path;
            list = new SmartMethod(File.ReadLines(path).First().Split(','));
        }

        public string Name { get; }
        internal string Path { get; }
        public string MethodToExecute { get; set; }

        /// <summary>Every SmartObject has one list method, GetList.</summary>
        public SmartMethod GetMethod(string name)
        {
            if (name != "GetList")
                throw new ArgumentException(string.Format("SmartObject '{0}' has no method '{1}'", Name, name));
            return list;
        }
    }

    public class SmartMethod
    {
        internal SmartMethod(string[] columns)
        {
            InputProperties = new SmartParameterCollection(columns);
            Parameters = new SmartParameterCollection(columns);
        }

        public SmartParameterCollection InputProperties { get; }
        public SmartParameterCollection Parameters { get; }
    }

    public class SmartParameter
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }

    public class SmartParameterCollection : KeyedCollection<string, SmartParameter>
    {
        internal SmartParameterCollection(string[] names)
        {
            foreach (var name in names)
                Add(new SmartParameter { Name = name });
        }

        protected override string GetKeyForItem(SmartParameter item) { return item.Name; }
    }
}
