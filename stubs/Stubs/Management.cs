// Stand-in for WMI, the Windows management service, which this machine lacks (Mono's System.Management throws
// NotImplementedException). The repository is an XML file named by the environment variable WMI_REPOSITORY:
//   <Repository>
//     <Instance Class="Win32_Process">
//       <Property Name="Name">HPSF.exe</Property>
//       <Property Name="ProcessId" Type="UInt32">4242</Property>
//       <Method Name="GetOwnerSid"><Out>S-1-5-21-1-2-3-1001</Out></Method>
//     </Instance>
//   </Repository>
// Type names a System type (String when left out); each Out fills the method's next argument.
// Queries of the form SELECT <properties or *> FROM <class> [WHERE <property> = '<text>' | <number>] are evaluated
// against it at each call; no file, no class or no match gives an empty collection.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;

namespace System.Management
{
    public class ObjectQuery
    {
        public ObjectQuery(string queryString)
        {
            QueryString = queryString;
        }

        public string QueryString { get; private set; }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private static readonly Regex Wql = new Regex(@"^\s*SELECT\s+(?<properties>.+?)\s+FROM\s+(?<class>\w+)(\s+WHERE\s+(?<property>\w+)\s*=\s*('(?<text>[^']*)'|(?<number>-?\d+)))?\s*$",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private readonly string query;

        public ManagementObjectSearcher(string queryString)
        {
            query = queryString;
        }

        public ManagementObjectSearcher(ObjectQuery query) : this(query.QueryString)
        {
        }

        /// <summary>
        /// The scope (a WMI namespace) selects nothing more here
        /// </summary>
        public ManagementObjectSearcher(string scope, string queryString) : this(queryString)
        {
        }

        public ManagementObjectCollection Get()
        {
            Match match = Wql.Match(query);
            if (!match.Success)
            {
                throw new ArgumentException("Invalid query: " + query);
            }

            string[] selected = match.Groups["properties"].Value.Split(',').Select(p => p.Trim()).ToArray();
            string literal = match.Groups["text"].Success ? match.Groups["text"].Value : match.Groups["number"].Value;

            List<ManagementObject> found = new List<ManagementObject>();
            foreach (ManagementObject instance in ManagementObjectCollection.ReadInstances(match.Groups["class"].Value))
            {
                if (match.Groups["property"].Success &&
                    !string.Equals(Convert.ToString(instance[match.Groups["property"].Value], CultureInfo.InvariantCulture), literal, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                found.Add(selected.Length == 1 && selected[0] == "*" ? instance : instance.Select(selected));
            }
            return new ManagementObjectCollection(found);
        }

        public void Dispose()
        {
        }
    }

    public class ManagementClass
    {
        private readonly string className;

        public ManagementClass(string className)
        {
            this.className = className;
        }

        public ManagementObjectCollection GetInstances()
        {
            return new ManagementObjectCollection(ManagementObjectCollection.ReadInstances(className));
        }
    }

    public class ManagementObjectCollection : IDisposable
    {
        private readonly List<ManagementObject> objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            this.objects = objects;
        }

        public int Count
        {
            get { return objects.Count; }
        }

        public ManagementObjectEnumerator GetEnumerator()
        {
            return new ManagementObjectEnumerator(objects);
        }

        /// <summary>
        /// The instances are read into memory: nothing to release
        /// </summary>
        public void Dispose()
        {
        }

        /// <summary>
        /// The instances of className in the repository that WMI_REPOSITORY names
        /// </summary>
        internal static List<ManagementObject> ReadInstances(string className)
        {
            List<ManagementObject> instances = new List<ManagementObject>();
            string repositoryPath = Environment.GetEnvironmentVariable("WMI_REPOSITORY");
            if (string.IsNullOrEmpty(repositoryPath) || !File.Exists(repositoryPath))
            {
                return instances;
            }

            XmlDocument repository = new XmlDocument();
            repository.Load(repositoryPath);
            foreach (XmlElement instance in repository.SelectNodes("/Repository/Instance"))
            {
                if (string.Equals(instance.GetAttribute("Class"), className, StringComparison.OrdinalIgnoreCase))
                {
                    instances.Add(new ManagementObject(instance));
                }
            }
            return instances;
        }

        public class ManagementObjectEnumerator
        {
            private readonly List<ManagementObject> objects;
            private int index = -1;

            internal ManagementObjectEnumerator(List<ManagementObject> objects)
            {
                this.objects = objects;
            }

            public ManagementBaseObject Current
            {
                get { return objects[index]; }
            }

            public bool MoveNext()
            {
                return ++index < objects.Count;
            }
        }
    }

    public class ManagementBaseObject : IDisposable
    {
        protected readonly Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// the property's value; null when the object has no such property
        /// </summary>
        public object this[string propertyName]
        {
            get
            {
                object value;
                values.TryGetValue(propertyName, out value);
                return value;
            }
        }

        public PropertyDataCollection Properties
        {
            get { return new PropertyDataCollection(this); }
        }

        /// <summary>
        /// The values are held in memory: nothing to release
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        private readonly XmlElement instance;

        internal ManagementObject(XmlElement instance)
        {
            this.instance = instance;
            foreach (XmlElement property in instance.SelectNodes("Property"))
            {
                values[property.GetAttribute("Name")] = ToValue(property);
            }
        }

        /// <summary>
        /// Fills args with the out values the repository holds for the method; null when it has no such method
        /// </summary>
        public object InvokeMethod(string methodName, object[] args)
        {
            XmlElement method = instance.SelectNodes("Method").Cast<XmlElement>().FirstOrDefault(m => m.GetAttribute("Name") == methodName);
            if (method == null) return null;

            XmlNodeList outValues = method.SelectNodes("Out");
            for (int i = 0; i < outValues.Count && i < args.Length; i++)
            {
                args[i] = ToValue((XmlElement)outValues[i]);
            }
            return 0u;
        }

        /// <summary>
        /// a copy that holds only the selected properties
        /// </summary>
        internal ManagementObject Select(string[] propertyNames)
        {
            ManagementObject selection = new ManagementObject(instance);
            foreach (string name in selection.values.Keys.ToList())
            {
                if (!propertyNames.Contains(name, StringComparer.OrdinalIgnoreCase)) selection.values.Remove(name);
            }
            return selection;
        }

        private static object ToValue(XmlElement element)
        {
            string typeName = element.GetAttribute("Type");
            Type type = string.IsNullOrEmpty(typeName) ? typeof(string) : Type.GetType("System." + typeName, true);
            return Convert.ChangeType(element.InnerText, type, CultureInfo.InvariantCulture);
        }
    }

    public class PropertyDataCollection
    {
        private readonly ManagementBaseObject owner;

        internal PropertyDataCollection(ManagementBaseObject owner)
        {
            this.owner = owner;
        }

        public PropertyData this[string propertyName]
        {
            get { return new PropertyData(owner[propertyName]); }
        }
    }

    public class PropertyData
    {
        internal PropertyData(object value)
        {
            Value = value;
        }

        public object Value { get; private set; }
    }
}
