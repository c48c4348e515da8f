// Stand-in for System.DirectoryServices off Windows, where the real package throws: the entries
// come from directory.ldif beside the assemblies instead of a domain controller.
namespace System.DirectoryServices
{
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Text;
    using System.Text.RegularExpressions;

    /// <summary>
    /// The entries of directory.ldif, read once. Each entry also holds its distinguishedName and the
    /// attribute of its first RDN.
    /// </summary>
    internal static class DirectoryData
    {
        internal static readonly List<DirectoryEntry> Entries = Load(Path.Combine(AppContext.BaseDirectory, "directory.ldif"));

        static List<DirectoryEntry> Load(string file)
        {
            List<DirectoryEntry> entries = new List<DirectoryEntry>();
            DirectoryEntry entry = null;
            foreach (string line in File.ReadLines(file))
            {
                if (line.StartsWith("#"))
                    continue;
                if (line.Trim().Length == 0)
                {
                    entry = null;
                    continue;
                }
                int colon = line.IndexOf(':');
                string name = line.Substring(0, colon);
                bool base64 = line.Length > colon + 1 && line[colon + 1] == ':';
                string text = line.Substring(colon + (base64 ? 2 : 1)).Trim();
                if (entry == null)
                {
                    entry = new DirectoryEntry(text);
                    entries.Add(entry);
                    string rdn = text.Split(',')[0];
                    entry.Properties.Add(rdn.Substring(0, rdn.IndexOf('=')), rdn.Substring(rdn.IndexOf('=') + 1));
                    entry.Properties.Add("distinguishedName", text);
                }
                else if (base64)
                    entry.Properties.Add(name, Convert.FromBase64String(text));
                else if (name.Equals("userAccountControl", StringComparison.OrdinalIgnoreCase) || name.Equals("groupType", StringComparison.OrdinalIgnoreCase))
                    entry.Properties.Add(name, Int32.Parse(text, CultureInfo.InvariantCulture));
                else
                    entry.Properties.Add(name, text);
            }
            return entries;
        }

        internal static DirectoryEntry Find(string distinguishedName)
        {
            return Entries.FirstOrDefault(e => e.Properties["distinguishedName"].Has(distinguishedName));
        }
    }

    /// <summary>
    /// One entry of the directory, or the RootDSE of a domain.
    /// </summary>
    public class DirectoryEntry : IDisposable
    {
        internal DirectoryEntry(string distinguishedName)
        {
            DistinguishedName = distinguishedName;
        }

        /// <summary>
        /// Binds to LDAP://host/RootDSE or LDAP://host/DN; the credentials are taken and not checked.
        /// </summary>
        public DirectoryEntry(string path, string username, string password)
        {
            DistinguishedName = path.Substring(path.IndexOf('/', "LDAP://".Length) + 1);
            if (DistinguishedName.Equals("RootDSE", StringComparison.OrdinalIgnoreCase))
            {
                Properties.Add("configurationNamingContext", DirectoryData.Entries.First(e => e.DistinguishedName.StartsWith("CN=Configuration,", StringComparison.OrdinalIgnoreCase)).DistinguishedName);
                return;
            }
            DirectoryEntry entry = DirectoryData.Find(DistinguishedName);
            if (entry == null)
                throw new InvalidOperationException("There is no such object on the server: " + DistinguishedName);
            DistinguishedName = entry.DistinguishedName;
            Properties = entry.Properties;
        }

        internal string DistinguishedName { get; private set; }

        public PropertyCollection Properties { get; private set; } = new PropertyCollection();

        public DirectoryEntry Parent
        {
            get
            {
                int comma = DistinguishedName.IndexOf(',');
                return comma < 0 ? null : DirectoryData.Find(DistinguishedName.Substring(comma + 1));
            }
        }

        public string SchemaClassName
        {
            get { return Properties["objectClass"].LastOrDefault() as string; }
        }

        public string NativeGuid
        {
            get { return Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(DistinguishedName.ToUpperInvariant()))); }
        }

        public string Path
        {
            get { return "LDAP://" + Root.DnsName + "/" + DistinguishedName; }
        }

        /// <summary>
        /// The top entry above this one: the computer or the domain that holds it.
        /// </summary>
        internal DirectoryEntry Root
        {
            get
            {
                DirectoryEntry entry = this;
                while (entry.Parent != null)
                    entry = entry.Parent;
                return entry;
            }
        }

        /// <summary>
        /// The DNS name of a domain entry, from the values of its DN, such as corp.example.
        /// </summary>
        internal string DnsName
        {
            get { return String.Join(".", DistinguishedName.Split(',').Select(rdn => rdn.Substring(rdn.IndexOf('=') + 1))); }
        }

        internal bool IsBelow(DirectoryEntry root)
        {
            return DistinguishedName.Equals(root.DistinguishedName, StringComparison.OrdinalIgnoreCase)
                || DistinguishedName.EndsWith("," + root.DistinguishedName, StringComparison.OrdinalIgnoreCase);
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// The attributes of an entry by name, matched case-insensitively; a missing one reads as empty.
    /// </summary>
    public class PropertyCollection : Dictionary<string, PropertyValueCollection>
    {
        public PropertyCollection() : base(StringComparer.OrdinalIgnoreCase)
        {
        }

        public new PropertyValueCollection this[string propertyName]
        {
            get
            {
                PropertyValueCollection values;
                return TryGetValue(propertyName, out values) ? values : new PropertyValueCollection();
            }
        }

        public bool Contains(string propertyName)
        {
            return ContainsKey(propertyName);
        }

        internal void Add(string propertyName, object value)
        {
            PropertyValueCollection values;
            if (!TryGetValue(propertyName, out values))
                base.Add(propertyName, values = new PropertyValueCollection());
            values.Add(value);
        }
    }

    /// <summary>
    /// The values of one attribute; Value is null, the one value, or an array of several.
    /// </summary>
    public class PropertyValueCollection : List<object>
    {
        public object Value
        {
            get { return Count == 0 ? null : Count == 1 ? this[0] : ToArray(); }
        }

        internal bool Has(string value)
        {
            return this.Any(v => String.Equals(v as string, value, StringComparison.OrdinalIgnoreCase));
        }
    }

    public enum SearchScope
    {
        Subtree,
    }

    /// <summary>
    /// Finds the entries below its root that hold every name=value term of an LDAP filter, given
    /// alone or under (&amp;...).
    /// </summary>
    public class DirectorySearcher : IDisposable
    {
        readonly DirectoryEntry _searchRoot;

        public DirectorySearcher(DirectoryEntry searchRoot)
        {
            _searchRoot = searchRoot;
        }

        public string Filter { get; set; }

        public SearchScope SearchScope { get; set; }

        public StringCollection PropertiesToLoad { get; } = new StringCollection();

        public SearchResultCollection FindAll()
        {
            MatchCollection terms = Regex.Matches(Filter, @"\(([^()=&]+)=([^()]*)\)");
            return new SearchResultCollection(DirectoryData.Entries.Where(e => e.IsBelow(_searchRoot)
                && terms.All(t => e.Properties[t.Groups[1].Value].Has(t.Groups[2].Value))));
        }

        public void Dispose()
        {
        }
    }

    public class SearchResultCollection : List<DirectoryEntry>, IDisposable
    {
        internal SearchResultCollection(IEnumerable<DirectoryEntry> results) : base(results)
        {
        }

        public void Dispose()
        {
        }
    }
}
