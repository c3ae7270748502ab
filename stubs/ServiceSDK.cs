// Stand-in for the K2 server and SDK, which can't be had here: only the service broker types that
// SolriVo.ExportExcel, its example host and its tests use, written from those callers.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Xml.Linq;
using SourceCode.SmartObjects.Services.ServiceSDK.Objects;
using SourceCode.SmartObjects.Services.ServiceSDK.Types;

namespace SourceCode.SmartObjects.Services.ServiceSDK
{
    public abstract class ServiceAssemblyBase
    {
        public Service Service { get; } = new Service();
        public ServicePackage ServicePackage { get; } = new ServicePackage();

        public virtual string GetConfigSection()
        {
            return new XElement("settings", Service.ServiceConfiguration.Select(s => new XElement("setting",
                new XAttribute("name", s.Name), new XAttribute("required", s.Required), new XAttribute("value", s.Value ?? "")))).ToString();
        }

        public virtual string DescribeSchema()
        {
            return new XElement("serviceobjects", Service.ServiceObjects.Select(so => new XElement("serviceobject",
                new XAttribute("name", so.Name),
                so.Properties.Select(p => new XElement("property", new XAttribute("name", p.Name), new XAttribute("sotype", p.SoType))),
                so.Methods.Select(m => new XElement("method", new XAttribute("name", m.Name), new XAttribute("type", m.Type),
                    m.InputProperties.Select(n => new XElement("input", Held(so, m, n))),
                    m.ReturnProperties.Select(p => new XElement("return", Held(so, m, p.Name)))))))).ToString();
        }

        static string Held(ServiceObject so, Method method, string name)
        {
            if (!so.Properties.Contains(name))
                throw new InvalidOperationException(string.Format("Method '{0}' names property '{1}', which service object '{2}' does not hold", method.Name, name, so.Name));
            return name;
        }

        public virtual void Execute() { }

        public virtual void Extend() { }
    }

    public class Service
    {
        public ServiceConfiguration ServiceConfiguration { get; } = new ServiceConfiguration();
        public ServiceObjectCollection ServiceObjects { get; } = new ServiceObjectCollection();
    }

    public class ServicePackage
    {
        public bool IsSuccessful { get; set; }
    }

    public class Setting
    {
        public string Name { get; set; }
        public bool Required { get; set; }
        public object Value { get; set; }
    }

    public class ServiceConfiguration : KeyedCollection<string, Setting>
    {
        protected override string GetKeyForItem(Setting item) { return item.Name; }

        public void Add(string name, bool required, object defaultValue)
        {
            Add(new Setting { Name = name, Required = required, Value = defaultValue });
        }

        public new object this[string name]
        {
            get { return base[name].Value; }
            set { base[name].Value = value; }
        }
    }

    public class ServiceObjectCollection : List<ServiceObject>
    {
        public void Create(ServiceObject serviceObject) { Add(serviceObject); }
    }
}

namespace SourceCode.SmartObjects.Services.ServiceSDK.Types
{
    public enum SoType { Boolean, Default, Text, File }

    public enum MethodType { List }
}

namespace SourceCode.SmartObjects.Services.ServiceSDK.Objects
{
    public class MetaData
    {
        public MetaData(string displayName, string description) { DisplayName = displayName; Description = description; }
        public string DisplayName { get; }
        public string Description { get; }
    }

    public class ServiceObject
    {
        public ServiceObject(string name) { Name = name; }
        public string Name { get; }
        public bool Active { get; set; }
        public MetaData MetaData { get; set; }
        public PropertyCollection Properties { get; } = new PropertyCollection();
        public MethodCollection Methods { get; } = new MethodCollection();
    }

    public class Property
    {
        public Property(string name) { Name = name; }
        public string Name { get; }
        public SoType SoType { get; set; }
        public MetaData MetaData { get; set; }
        public virtual object Value { get; set; }
        public string Type { get; set; }
    }

    public class FileProperty : Property
    {
        public FileProperty(string name) : base(name) { SoType = SoType.File; }
        public string FileName { get; set; }
        public string Content { get; set; }

        public override object Value
        {
            get { return Content == null ? null : new XElement("file", new XElement("name", FileName), new XElement("content", Content)).ToString(SaveOptions.DisableFormatting); }
        }
    }

    public class PropertyCollection : KeyedCollection<string, Property>
    {
        protected override string GetKeyForItem(Property item) { return item.Name; }

        /// <summary>The row that Execute binds, which the host reads; made by InitResultTable.</summary>
        public DataTable ResultTable { get; private set; }

        public void Create(Property property)
        {
            Add(property.SoType == SoType.File && !(property is FileProperty) ? new FileProperty(property.Name) { MetaData = property.MetaData } : property);
        }

        public void InitResultTable()
        {
            ResultTable = new DataTable();
            foreach (var property in this)
                ResultTable.Columns.Add(property.Name, typeof(object));
        }

        public void BindPropertiesToResultTable()
        {
            ResultTable.Rows.Add(this.Select(p => p.Value ?? DBNull.Value).ToArray());
        }
    }

    public class Method
    {
        public Method(string name) { Name = name; }
        public string Name { get; }
        public MethodType Type { get; set; }
        public MetaData MetaData { get; set; }
        public List<string> InputProperties { get; } = new List<string>();
        public List<Property> ReturnProperties { get; } = new List<Property>();
    }

    public class MethodCollection : KeyedCollection<string, Method>
    {
        protected override string GetKeyForItem(Method item) { return item.Name; }

        public void Create(Method method) { Add(method); }
    }
}
