// Stand-in for WMI, compiled into the service in place of System.Management: it answers
// "select * from Win32_OperatingSystem" with the Caption of this machine's system, read from
// /etc/os-release.
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace System.Management
{
    class ManagementObject
    {
        private readonly Dictionary<string, object> Properties;

        public ManagementObject(Dictionary<string, object> Properties)
        {
            this.Properties = Properties;
        }

        public object this[string Name]
        {
            get { return Properties[Name]; }
        }
    }

    class ManagementObjectSearcher : IDisposable
    {
        private readonly string Query;

        public ManagementObjectSearcher(string Query)
        {
            this.Query = Query;
        }

        public List<ManagementObject> Get()
        {
            // Any other query throws NotSupportedException here, whereas the real searcher runs
            // any WQL query.
            if (!Query.Trim().Equals("select * from Win32_OperatingSystem", StringComparison.OrdinalIgnoreCase))
                throw new NotSupportedException(Query);

            string PrettyName = File.ReadAllLines("/etc/os-release")
                .First(l => l.StartsWith("PRETTY_NAME=")).Substring("PRETTY_NAME=".Length).Trim('"');
            return new List<ManagementObject>
            {
                new ManagementObject(new Dictionary<string, object> { { "Caption", PrettyName } })
            };
        }

        public void Dispose()
        {
        }
    }
}
