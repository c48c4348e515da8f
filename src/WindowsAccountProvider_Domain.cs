/*
 * Connects the shared Windows provider to an Active Directory domain. That is either the
 * computer's own domain with default credentials, or the domain named in DomainOptions with
 * explicit credentials. A user's groups are limited to those in the user's own domain by comparing
 * domain GUIDs, which are found by walking each entry's parents up to its domainDNS object and are
 * cached per object. The NetBIOS domain name is read once from the crossRef entry in the
 * configuration partition and reused for qualified names. Manager relationships and JPEG photos
 * are read from the user's directory entry after a lookup by SID.
 */
namespace Nordetra.Identity.Synchronization
{
    using System;
    using System.DirectoryServices.ActiveDirectory;

    using System.Collections.Generic;
    using System.DirectoryServices.AccountManagement;
    using System.DirectoryServices;
    using System.IO;

    /// <summary>
    /// Credentials for the domain
    /// Null means use defaults (machine credentials)
    /// </summary>
    public class DomainOptions
    {

        /// <summary>
        /// The sys admin account
        /// </summary>
        public String UserName { get; set; }
        /// <summary>
        /// The sys admin password
        /// </summary>
        public String Password { get; set; }
        /// <summary>
        /// The domain control to which too connect eg MyCompany.com
        /// </summary>
        public String Domain { get; set; }


        /// <summary>
        /// Constructor
        /// </summary>
        public DomainOptions()
        {
        }

        /// <summary>
        /// /// Constructor
        /// </summary>
        /// <param name="userName"></param>
        /// <param name="password"></param>
        /// <param name="domain"></param>
        public DomainOptions(
            String userName,
            String password,
            String domain)
        {
            UserName = userName;
            Password = password;
            Domain = domain;
        }
    }


    /// <summary>
    /// Account Provider for a Windows Domain
    /// </summary>
    public class DomainWindowsAccountProvider : WindowsAccountProvider, IPhotoProvider
    {

        /// <summary>
        /// When null, GetContext and GetNetBiosName use the computer's domain and default
        /// credentials. Only the second constructor sets it, and nothing changes it afterwards.
        /// </summary>
        DomainOptions _options;

        #region Constructors

        public DomainWindowsAccountProvider(Guid id)
            : base(id)
        {
        }

        public DomainWindowsAccountProvider(Guid id, DomainOptions options)
            : base(id)
        {
            _options = options;
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// The walk starts at the parent, so the entry passed in is never tested itself. It returns
        /// null when it reaches the top of the tree without meeting a domainDNS entry.
        /// </summary>
        DirectoryEntry getDomain(DirectoryEntry de)
        {
            while (de.Parent != null)
            {
                de = de.Parent;
                if (de.SchemaClassName == "domainDNS") return de;
            }
            return null;
        }


        /// <summary>
        /// Keyed by the object's own NativeGuid, not the domain's, so each user or group is walked
        /// at most once per provider instance. A walk that finds no domain is not stored and runs
        /// again next time.
        /// </summary>
        Dictionary<String, String> _domainGuidCache = new Dictionary<String, String>();
        String getDomainGuid(DirectoryEntry u)
        {
            String domGuid = null;

            try
            {

                // A missing key throws KeyNotFoundException, and the catch block below serves as
                // the cache-miss path.
                domGuid = _domainGuidCache[u.NativeGuid];
            }
            catch (KeyNotFoundException)
            {
                DirectoryEntry dom = getDomain(u);
                if (dom != null)
                {
                    domGuid = dom.NativeGuid;
                    _domainGuidCache[u.NativeGuid] = domGuid;
                }   

            }
            return domGuid;

        }



        #endregion

        #region WindowsAccountProvider Overrides

        protected override bool IsValidSyncGroup(Principal userPrincipal, Principal groupPrincipal)
        {
            //This is a bit challenging
            //We don't know whether the sam account name is the UPN which may also be the SamAccount name
            //We can look for like C\D\E for example but we really don't know which case.
            //If there are large number of domains proper handling would be required.
            //So what we do is use the GUID, it is constant in our environment
            String groupDomainGuid = getDomainGuid((DirectoryEntry)groupPrincipal.GetUnderlyingObject());
            String userDomainGuid = getDomainGuid((DirectoryEntry)userPrincipal.GetUnderlyingObject());
            // When neither domain can be found, both values are null and compare equal, so the
            // group is kept.
            return groupDomainGuid == userDomainGuid;
        }

        /// <summary>
        /// Finds the NetBIOS name by searching the Partitions container of the configuration naming
        /// context for the crossRef whose ncName equals the domain's distinguished name. Null
        /// credentials bind as the current process.
        /// </summary>
        private static String GetNetbiosNameInternal(System.DirectoryServices.ActiveDirectory.Domain domain, String username, String password)
        {

            using DirectoryEntry rootDSE = new System.DirectoryServices.DirectoryEntry("LDAP://" + domain.Name + "/RootDSE", username, password);
            using DirectoryEntry partitions = new System.DirectoryServices.DirectoryEntry("LDAP://" + domain.Name +
                "/cn=Partitions," + rootDSE.Properties["configurationNamingContext"].Value, username, password);

            using DirectoryEntry dnsDomain = domain.GetDirectoryEntry();
            using DirectorySearcher searcher = new DirectorySearcher(partitions)
            {

                Filter = "(&(objectCategory=crossRef)(ncName=" + dnsDomain.Path.Replace("LDAP://", String.Empty).Replace(domain.Name + "/", String.Empty) + "))",
                SearchScope = SearchScope.Subtree
            };
            searcher.PropertiesToLoad.Add("nETBIOSName");

            using SearchResultCollection results = searcher.FindAll();
            // If no crossRef matches, the result is null. Otherwise the first value of nETBIOSName
            // from the first result is used.
            if (results.Count == 0) return null;
            return results[0].Properties["nETBIOSName"][0].ToString();
        }


        String _netBiosName;
        protected override string GetNetBiosName()
        {
            // A null result is not cached, so the directory lookup runs again on the next call.
            if (_netBiosName == null)
            {
                if (_options == null)
                {
                    System.DirectoryServices.ActiveDirectory.Domain computerDomain = System.DirectoryServices.ActiveDirectory.Domain.GetComputerDomain();
                    _netBiosName = GetNetbiosNameInternal(computerDomain, null, null);
                    return _netBiosName;
                }

                // The named domain is resolved with the configured credentials, and the same
                // credentials are used for the LDAP binds in GetNetbiosNameInternal.
                System.DirectoryServices.ActiveDirectory.Domain domain = System.DirectoryServices.ActiveDirectory.Domain
                .GetDomain(new System.DirectoryServices.ActiveDirectory.DirectoryContext(
                DirectoryContextType.Domain, _options.Domain, _options.UserName, _options.Password));

                _netBiosName = GetNetbiosNameInternal(domain, _options.UserName, _options.Password);
            }
            return _netBiosName;
        }

        protected override PrincipalContext GetContext()
        {
            // With options set, the context connects to the named domain using Negotiate
            // authentication with signing and sealing, and passes the configured user name and
            // password.
            return _options == null ? new PrincipalContext(ContextType.Domain) : new PrincipalContext(ContextType.Domain, _options.Domain, null, ContextOptions.Negotiate | ContextOptions.Signing | ContextOptions.Sealing, _options.UserName, _options.Password);
        }

        protected override UserInfo GetUserInfo(UserPrincipal principal)
        {
            // The lookup below runs only when both GivenName and Surname are null. If it finds
            // nothing, or finds a non-user, the original principal is mapped instead.
            if (principal == null) return null;

            //If the sam account name is the UPN and we don't supress then the information is incorrect. 
            UserPrincipal real = (principal.GivenName == null && principal.Surname == null) ? Principal.FindByIdentity(principal.Context, IdentityType.SamAccountName, principal.SamAccountName) as UserPrincipal : principal;
            // At this point getUser never receives null, because of the early return and the
            // fallback.
            return getUser(real ?? principal);
        }

        /// <summary>
        /// Get user relatioinships
        /// </summary>
        /// <param name="user"></param>
        /// <returns></returns>
        public override IEnumerable<RelationshipInfo> GetRelationships(UserInfo user)
        {
            List<RelationshipInfo> relationships = new List<RelationshipInfo>();
            using (PrincipalContext context = GetContext())
            {
                // The user is found by SID, taken from UserInfo.Id, not by name.
                UserPrincipal userPrincipal = UserPrincipal.FindByIdentity(context, IdentityType.Sid, user.Id);

                if (userPrincipal != null)
                {
                    DirectoryEntry directoryEntry = (DirectoryEntry)userPrincipal.GetUnderlyingObject();
                    // Only the single-valued manager attribute is read, so the result holds at
                    // most one relationship. A user with no manager, or whose manager DN resolves
                    // to nothing, gets an empty list.
                    if (directoryEntry != null && directoryEntry.Properties["manager"] != null)
                    {
                        String managerDn = (string)directoryEntry.Properties["manager"].Value;
                        if (managerDn != null)
                        {
                            UserPrincipal managerPrincipal = UserPrincipal.FindByIdentity(context, IdentityType.DistinguishedName, managerDn);
                            if (managerPrincipal != null)
                            {
                                // The manager is listed by SID string, the same form as
                                // UserInfo.Id, so it can be passed straight to GetUserById.
                                relationships.Add(new RelationshipInfo(
                                    id: "manager",
                                    name: "Manager",
                                    backlinkName: "Direct Report",
                                    users: new string[] { 
                                    managerPrincipal.Sid.ToString() }));
                            }
                        }
                    }

                }
            }
            return relationships;
        }
        #endregion


        #region IPhotoProvider Members

        public Stream GetPhoto(UserInfo user)
        {
            // Returns a new stream over the photo bytes, which the caller must dispose. A user
            // whose SID is not found gets null.
            using (PrincipalContext context = GetContext())
            {
                UserPrincipal userPrincipal = UserPrincipal.FindByIdentity(context, IdentityType.Sid, user.Id);
                if (userPrincipal != null)
                {
                    DirectoryEntry directoryEntry = (DirectoryEntry)userPrincipal.GetUnderlyingObject();
                    // A missing jpegPhoto gives null. Of several photos, the first is returned.
                    if (directoryEntry.Properties.Contains("jpegPhoto"))
                    {
                        byte[] buffer = directoryEntry.Properties["jpegPhoto"][0] as byte[];
                        return new MemoryStream(buffer);
                    }
                }
                return null;
            }
        }
        #endregion
    }
}
