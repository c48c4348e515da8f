// Stand-in for System.DirectoryServices.ActiveDirectory off Windows: the domains are the domainDNS
// entries of directory.ldif, and the first of them is the computer's domain.
namespace System.DirectoryServices.ActiveDirectory
{
    using System.Collections.Generic;
    using System.Linq;

    public enum DirectoryContextType
    {
        Domain,
    }

    /// <summary>
    /// Names a domain by its DNS name; the credentials are taken and not checked.
    /// </summary>
    public class DirectoryContext
    {
        public DirectoryContext(DirectoryContextType contextType, string name, string username, string password)
        {
            Name = name;
        }

        internal string Name { get; private set; }
    }

    public class Domain
    {
        readonly DirectoryEntry _entry;

        Domain(DirectoryEntry entry)
        {
            _entry = entry;
        }

        public string Name
        {
            get { return _entry.DnsName; }
        }

        public DirectoryEntry GetDirectoryEntry()
        {
            return _entry;
        }

        public static Domain GetComputerDomain()
        {
            return new Domain(Domains.First());
        }

        public static Domain GetDomain(DirectoryContext context)
        {
            DirectoryEntry entry = Domains.FirstOrDefault(d => d.DnsName.Equals(context.Name, StringComparison.OrdinalIgnoreCase));
            if (entry == null)
                throw new InvalidOperationException("The domain " + context.Name + " could not be contacted.");
            return new Domain(entry);
        }

        static IEnumerable<DirectoryEntry> Domains
        {
            get { return DirectoryData.Entries.Where(e => e.SchemaClassName == "domainDNS"); }
        }
    }
}
