// Stand-in for System.DirectoryServices.AccountManagement off Windows: principals are read from
// the entries of directory.ldif, the machine's below its computer entry, a domain's below its
// domainDNS entry.
namespace System.DirectoryServices.AccountManagement
{
    using System.Collections.Generic;
    using System.DirectoryServices.ActiveDirectory;
    using System.Linq;
    using System.Text.RegularExpressions;

    /// <summary>
    /// This stub lacks the library's ApplicationDirectory value.
    /// </summary>
    public enum ContextType
    {
        Machine,
        Domain,
    }

    [Flags]
    public enum ContextOptions
    {
        Negotiate = 1,
        Signing = 8,
        Sealing = 16,
    }

    /// <summary>
    /// This stub has three of the library's identity types and lacks others the library offers,
    /// such as UserPrincipalName and Guid.
    /// </summary>
    public enum IdentityType
    {
        SamAccountName,
        Sid,
        DistinguishedName,
    }

    public class NoMatchingPrincipalException : Exception
    {
    }

    /// <summary>
    /// The machine's store or one domain; credentials and options are taken and not checked.
    /// </summary>
    public class PrincipalContext : IDisposable
    {
        public PrincipalContext(ContextType contextType)
            : this(contextType, null, null, ContextOptions.Negotiate, null, null)
        {
        }

        public PrincipalContext(ContextType contextType, string name, string container, ContextOptions options, string userName, string password)
        {
            ContextType = contextType;
            if (contextType == ContextType.Machine)
                Root = DirectoryData.Entries.First(e => e.SchemaClassName == "computer" && e.Parent == null);
            else
                Root = (name == null ? Domain.GetComputerDomain() : Domain.GetDomain(new DirectoryContext(DirectoryContextType.Domain, name, userName, password))).GetDirectoryEntry();
        }

        internal PrincipalContext(DirectoryEntry root)
        {
            Root = root;
            ContextType = root.SchemaClassName == "domainDNS" ? ContextType.Domain : ContextType.Machine;
        }

        public ContextType ContextType { get; private set; }

        internal DirectoryEntry Root { get; private set; }

        internal IEnumerable<Principal> Principals
        {
            get { return DirectoryData.Entries.Where(e => e.IsBelow(Root)).Select(Principal.From); }
        }

        /// <summary>
        /// Does nothing here, while the library's PrincipalContext releases its connection to the
        /// store when disposed.
        /// </summary>
        public void Dispose()
        {
        }
    }

    /// <summary>
    /// A principal backed by its directory entry, or a query by example when made with a context
    /// alone.
    /// </summary>
    public class Principal : IDisposable
    {
        internal Principal(PrincipalContext context, DirectoryEntry entry)
        {
            Context = context;
            Entry = entry;
            SamAccountName = Read("sAMAccountName");
        }

        internal DirectoryEntry Entry { get; private set; }

        public PrincipalContext Context { get; private set; }

        public ContextType ContextType
        {
            get { return Context.ContextType; }
        }

        public string SamAccountName { get; set; }

        public string Name
        {
            get { return Read("cn"); }
        }

        public string Description
        {
            get { return Read("description"); }
        }

        public string DisplayName
        {
            get { return Read("displayName"); }
        }

        /// <summary>
        /// The SID string; SecurityIdentifier throws off Windows.
        /// </summary>
        public string Sid
        {
            get { return Read("objectSid"); }
        }

        public object GetUnderlyingObject()
        {
            return Entry;
        }

        public void Dispose()
        {
        }

        internal string Read(string propertyName)
        {
            return Entry == null ? null : Entry.Properties[propertyName].Value as string;
        }

        internal static Principal From(DirectoryEntry entry)
        {
            PrincipalContext context = new PrincipalContext(entry.Root);
            switch (entry.SchemaClassName)
            {
                case "user":
                    return new UserPrincipal(context, entry);
                case "group":
                    return new GroupPrincipal(context, entry);
                default:
                    return new Principal(context, entry);
            }
        }

        public static Principal FindByIdentity(PrincipalContext context, IdentityType identityType, string identityValue)
        {
            string propertyName = identityType == IdentityType.Sid ? "objectSid" : identityType == IdentityType.SamAccountName ? "sAMAccountName" : "distinguishedName";
            // Returns the first principal whose attribute holds the value, ignoring case. The
            // library instead throws MultipleMatchesException when more than one principal
            // matches.
            return context.Principals.FirstOrDefault(p => p.Entry.Properties[propertyName].Has(identityValue));
        }
    }

    public class UserPrincipal : Principal
    {
        public UserPrincipal(PrincipalContext context)
            : base(context, null)
        {
        }

        internal UserPrincipal(PrincipalContext context, DirectoryEntry entry)
            : base(context, entry)
        {
        }

        public string GivenName
        {
            get { return Read("givenName"); }
        }

        public string Surname
        {
            get { return Read("sn"); }
        }

        public string EmailAddress
        {
            get { return Read("mail"); }
        }

        public string VoiceTelephoneNumber
        {
            get { return Read("telephoneNumber"); }
        }

        /// <summary>
        /// False when bit 0x2 of userAccountControl is set.
        /// </summary>
        public bool? Enabled
        {
            get { return ((Entry.Properties["userAccountControl"].Value as int?).GetValueOrDefault() & 0x2) == 0; }
        }

        public static new UserPrincipal FindByIdentity(PrincipalContext context, IdentityType identityType, string identityValue)
        {
            return Principal.FindByIdentity(context, identityType, identityValue) as UserPrincipal;
        }

        /// <summary>
        /// The security groups of every store that hold this user directly or through nested
        /// groups.
        /// </summary>
        public PrincipalSearchResult<Principal> GetAuthorizationGroups()
        {
            List<DirectoryEntry> groups = new List<DirectoryEntry>();
            Queue<DirectoryEntry> members = new Queue<DirectoryEntry>();
            members.Enqueue(Entry);
            while (members.Count > 0)
            {
                DirectoryEntry member = members.Dequeue();
                foreach (DirectoryEntry group in DirectoryData.Entries.Where(e => e.Properties["member"].Has(member.DistinguishedName) && !groups.Contains(e)))
                {
                    groups.Add(group);
                    members.Enqueue(group);
                }
            }
            return new PrincipalSearchResult<Principal>(groups.Select(From).Where(g => ((GroupPrincipal)g).IsSecurityGroup.Value));
        }
    }

    public class GroupPrincipal : Principal
    {
        public GroupPrincipal(PrincipalContext context)
            : base(context, null)
        {
        }

        internal GroupPrincipal(PrincipalContext context, DirectoryEntry entry)
            : base(context, entry)
        {
        }

        /// <summary>
        /// Machine groups are security groups; a domain group is one when its groupType has the
        /// 0x80000000 bit.
        /// </summary>
        public bool? IsSecurityGroup
        {
            get { return ContextType == ContextType.Machine || ((Entry.Properties["groupType"].Value as int?).GetValueOrDefault() & unchecked((int)0x80000000)) != 0; }
        }

        /// <summary>
        /// The direct members named by the member attribute, wherever they live.
        /// </summary>
        public IEnumerable<Principal> Members
        {
            get { return Entry.Properties["member"].Select(dn => From(DirectoryData.Find((string)dn))); }
        }
    }

    /// <summary>
    /// Finds the users, or groups, of the example's context whose sAMAccountName matches the
    /// example's, with * as wildcard.
    /// </summary>
    public class PrincipalSearcher : IDisposable
    {
        readonly Principal _queryFilter;

        public PrincipalSearcher(Principal queryFilter)
        {
            _queryFilter = queryFilter;
        }

        public PrincipalSearchResult<Principal> FindAll()
        {
            Regex pattern = new Regex("^" + Regex.Escape(_queryFilter.SamAccountName).Replace(@"\*", ".*") + "$", RegexOptions.IgnoreCase);
            return new PrincipalSearchResult<Principal>(_queryFilter.Context.Principals.Where(p => p.GetType() == _queryFilter.GetType()
                && p.SamAccountName != null && pattern.IsMatch(p.SamAccountName)));
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// This stub fills a list at once from the results, while the library's PrincipalSearchResult
    /// is only an IEnumerable that reads results as it is enumerated.
    /// </summary>
    public class PrincipalSearchResult<T> : List<T>, IDisposable
    {
        internal PrincipalSearchResult(IEnumerable<T> results) : base(results)
        {
        }

        public void Dispose()
        {
        }
    }
}
