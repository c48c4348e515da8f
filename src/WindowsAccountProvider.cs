/*
 * Reads users and groups from a Windows principal store through
 * System.DirectoryServices.AccountManagement and maps them to UserInfo and GroupInfo. Subclasses
 * supply the store: GetContext opens it, GetNetBiosName prefixes qualified names, GetUserInfo maps
 * a user, and GetRelationships is left entirely to them. Each public query opens a fresh context
 * and searches, or looks up by SID or SAM name. It maps results while the context and principals
 * are still open, then disposes them and returns a materialized list or a single object. The three
 * group collections for ISyncAccountProvider are created empty with the object and handed out by
 * reference for callers to fill.
 */
namespace Nordetra.Identity.Synchronization
{
    using System;

    using System.Collections.Generic;
    using System.DirectoryServices.AccountManagement;
    using System.Linq;
    using System.DirectoryServices;
    using System.Diagnostics;
    using System.Collections.ObjectModel;

    public abstract class WindowsAccountProvider : IAccountProvider, ISyncAccountProvider 
    {
        #region Abstract members


        /// <summary>
        /// Supplies the text before the backslash in every QualifiedUserName and QualifiedName
        /// built in this class.
        /// </summary>
        protected abstract string GetNetBiosName();
        public abstract IEnumerable<RelationshipInfo> GetRelationships(UserInfo user);
        /// <summary>
        /// Every caller here wraps the result in a using block, so each call must return a new
        /// context that the caller may dispose.
        /// </summary>
        protected abstract PrincipalContext GetContext();
        /// <summary>
        /// Every user returned by the searches and lookups below passes through this hook. It must
        /// accept null, because GetUserById and GetUserByName pass in the result of a failed
        /// as-cast unchanged.
        /// </summary>
        protected abstract UserInfo GetUserInfo(UserPrincipal principal);
        #endregion

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="id"></param>
        public WindowsAccountProvider(Guid id)
        {
            Id = id;
        }

        /// <summary>
        /// Provider unique identifier
        /// </summary>
        public Guid Id { get; set; }

        /// <summary>
        /// Friendly name for the Provider
        /// </summary>
        public String Name { get; set; }


        /// <summary>
        /// Builds a UserInfo from a principal, returning null for a null principal. The SID string
        /// becomes Id, so two UserInfo objects compare equal exactly when their SIDs match.
        /// </summary>
        protected UserInfo getUser(UserPrincipal principal)
        {
            if (principal == null)
                return null;

            String cell = null;
            String title = null;
            String department = null;
            String location = null;

            // Attributes that UserPrincipal does not expose are read from the underlying directory
            // object. If that object is not a DirectoryEntry, or an attribute is absent or not a
            // string, the value stays null.
            DirectoryEntry en = principal.GetUnderlyingObject() as DirectoryEntry;
            if (en != null)
            {
                location = en.Properties["physicaldeliveryofficename"].Value as String;
                title = en.Properties["title"].Value as String;
                cell = en.Properties["mobile"].Value as String;
                department = en.Properties["department"].Value as String;
            }

            //We tend to use the description (really only on window machine users as the email address
            String email = System.Configuration.ConfigurationManager.AppSettings["UseWindowsAccountDescriptionAsEmailAddress"] == "true" ? principal.Description : principal.EmailAddress;
            return new UserInfo(
                source: this,
                id: principal.Sid.ToString(),
                userName: principal.SamAccountName,
                emailAddress: email,
                givenName: principal.GivenName,
                surName: principal.Surname,
                title: title,
                location: location,
                phone: principal.VoiceTelephoneNumber,
                cell: cell,
                displayName: principal.DisplayName,
                department: department, 
                qualifiedUserName: GetNetBiosName() + "\\" + principal.SamAccountName);
        }

        /// <summary>
        /// Maps a group principal, returning null for null. The SAM account name becomes Name and
        /// the SID string becomes Id, which is what GroupInfo equality compares.
        /// </summary>
        private GroupInfo getGroup(GroupPrincipal principal)
        {
            if (principal == null)
                return null;

            return new GroupInfo(
                id: principal.Sid.ToString(),
                name: principal.SamAccountName,
                description: principal.Description,
                qualifiedName: GetNetBiosName() + "\\" + principal.SamAccountName);
        }

        /// <summary>
        /// Returns all groups in a context
        /// </summary>
        /// <returns></returns>
        public IEnumerable<GroupInfo> GetAllGroups()
        {

            List<GroupInfo> roleInfoList = new List<GroupInfo>();

            using (PrincipalContext context = GetContext())
            {
                using (GroupPrincipal groupPrincipal = new GroupPrincipal(context))
                {
                    // A GroupPrincipal whose SamAccountName is the wildcard acts as a
                    // query-by-example filter, so the searcher returns every group in the context.
                    groupPrincipal.SamAccountName = "*";
                    using (PrincipalSearcher searcher = new PrincipalSearcher(groupPrincipal))
                    {
                        using PrincipalSearchResult<Principal> principals = searcher.FindAll();
                        foreach (Principal p in principals)
                        {
                            //groups, not roles (roles are security groups)
                            if (((GroupPrincipal)p).IsSecurityGroup.Value)
                            {
                                // Only groups that pass the security-group test are mapped. Any
                                // group whose SAM name is null or empty is then dropped from the
                                // result.
                                GroupInfo grp = getGroup((GroupPrincipal)p);

                                if (!String.IsNullOrEmpty(grp.Name))
                                    roleInfoList.Add(grp);
                            }
                        }
                    }
                }
            }

            // Returned as a filled list, so callers can enumerate it after the context and
            // searcher have been disposed.
            return roleInfoList;

        }

        /// <summary>
        /// returns true if the group is a valid group for synchronization
        /// This method can be overridded for custom implementations
        /// </summary>
        /// <param name="userPrincipal"></param>
        /// <param name="groupPrincipal"></param>
        /// <returns></returns>
        protected virtual bool IsValidSyncGroup(Principal userPrincipal, Principal groupPrincipal)
        {
            // The default accepts every group. The domain provider overrides this to keep only
            // groups from the user's own domain.
            return true;
        }

        /// <summary>
        /// Return all groups in which a user is a member.
        /// </summary>
        /// <param name="user"></param>
        /// <returns></returns>
        public IEnumerable<GroupInfo> GetGroups(UserInfo user)
        {
            List<GroupInfo> roleInfoList = new List<GroupInfo>();


            using (PrincipalContext context = GetContext())
            {
                // The user is found again by SAM name rather than by Id. A name with no match
                // leaves the list empty instead of raising an error.
                using (UserPrincipal userPrincipal = UserPrincipal.FindByIdentity(context, IdentityType.SamAccountName, user.UserName))
                {
                    if (userPrincipal != null)
                    {
                        using PrincipalSearchResult<Principal> groups = userPrincipal.GetAuthorizationGroups();
                        // GetAuthorizationGroups returns the security groups the user belongs to,
                        // including through nesting, so the result can be larger than the user's
                        // direct memberships.
                        foreach (Principal groupPrincipal in groups)
                        {
                            // Each group is handled on its own. A group that raises
                            // InvalidOperationException or NoMatchingPrincipalException is
                            // skipped, and the loop continues with the rest.
                            try
                            {
                                // Groups whose context type differs from the opened context are
                                // dropped before the subclass filter is asked.
                                if (groupPrincipal.ContextType == context.ContextType && IsValidSyncGroup(userPrincipal, groupPrincipal))
                                {
                                    // Groups with an empty SAM name are dropped here too, as in
                                    // GetAllGroups.
                                    GroupInfo grp = getGroup((GroupPrincipal)groupPrincipal);
                                    if (!String.IsNullOrEmpty(grp.Name))
                                        roleInfoList.Add(grp);
                                }
                            }
                            catch (InvalidOperationException)
                            {
                            }
                            catch (NoMatchingPrincipalException)
                            {
                            }
                        }
                    }
                }
            }

            // Filled and returned after disposal, so the caller never touches a live principal.
            return roleInfoList;

        }

        /// <summary>
        /// Add members from groups into the Users list.
        /// </summary>
        /// <param name="users">Output list.</param>
        /// <param name="p">Group for which to add members</param>
        void addMembers(IList<UserInfo> users, GroupPrincipal p)
        {
            // Adds the enabled users that are direct members of one nested group, going one level
            // only. A group found here is traced as a warning and not expanded.
            foreach (Principal member in p.Members)
            {
                // A user whose SAM name already appears in the list is skipped. A person reached
                // through several nested groups, or already added as a direct member by
                // GetMembers, is therefore added once.
                if (member is UserPrincipal && users.FirstOrDefault(x => x.UserName == member.SamAccountName) == null)
                {
                    // Enabled is only the starting value. When the underlying entry carries
                    // userAccountControl, that attribute decides instead.
                    bool? enabled = ((UserPrincipal)member).Enabled;
                    DirectoryEntry de = member.GetUnderlyingObject() as DirectoryEntry;
                    string uac = "";
                    if (de != null && de.Properties["userAccountControl"] != null && de.Properties["userAccountControl"].Value != null)
                    {
                        uac = "(" + de.Properties["userAccountControl"].Value + ")";
                        // Bit 0x0002 of userAccountControl is the account-disabled flag. For 514
                        // (512 + 2), 514 & 2 = 2, so the user is disabled; for 512 the result is
                        // 0, so the user is enabled. The uac text holds the raw value, e.g.
                        // "(514)", for the trace.
                        enabled = ((Int32)de.Properties["userAccountControl"].Value & 0x0002) != 0x0002;

                    }

                    // A null state, neither known enabled nor disabled, counts as enabled, so such
                    // users are added.
                    if (!enabled.HasValue || enabled.Value)
                    {

                        Diag.Utility.Trace(TraceEventType.Information, (int)Diag.TraceIds.AddedUser, null, null, "Adding user {0}.", member.Name);
                        users.Add(GetUserInfo((UserPrincipal)member));
                    }
                    else
                        Diag.Utility.Trace(TraceEventType.Information, (int)Diag.TraceIds.UserDisabled, null, null, "The user {0} is disabled {1}", member.Name, uac);

                }
                else if (member is GroupPrincipal)
                {
                    // Written at Warning level, unlike the Information trace that GetMembers
                    // writes for a directly nested group.
                    Diag.Utility.Trace(TraceEventType.Warning, (int)Diag.TraceIds.AddedGroup, null, null, "Synchronization of groups within groups is not supported {0}.", member.Name);
                }
            }
        }

        /// <summary>
        /// Return the list of users in a group.
        /// </summary>
        /// <param name="role"></param>
        /// <returns></returns>
        public IEnumerable<UserInfo> GetMembers(GroupInfo role)
        {
            List<UserInfo> users = new List<UserInfo>();
            // Collects the enabled users of the named group. It adds direct users in member order,
            // plus the users of each directly nested group through addMembers; deeper nesting is
            // only traced.
            Diag.Utility.Trace(TraceEventType.Information, (int)Diag.TraceIds.ListGroupMembers, null, null, "Getting members for {0}.", role.Name);

            using (PrincipalContext context = GetContext())
            {
                // The group is found by treating role.Name as a SAM account name. A name with no
                // match leaves the list empty.
                using (Principal principal = Principal.FindByIdentity(context, IdentityType.SamAccountName, role.Name))
                {
                    if (principal != null)
                    {
                        GroupPrincipal groupPrincipal = principal as GroupPrincipal;

                        foreach (Principal member in groupPrincipal.Members)
                        {
                            if (member is UserPrincipal)
                            {
                                // Uses the same enabled test as addMembers: userAccountControl
                                // overrides Enabled, and null counts as enabled.
                                bool? enabled = ((UserPrincipal)member).Enabled;
                                string uac = "";
                                DirectoryEntry de = member.GetUnderlyingObject() as DirectoryEntry;
                                if (de != null && de.Properties["userAccountControl"] != null && de.Properties["userAccountControl"].Value != null)
                                {
                                    uac = "(" + de.Properties["userAccountControl"].Value + ")";
                                    enabled = ((Int32)de.Properties["userAccountControl"].Value & 0x0002) != 0x0002;

                                }

                                if (!enabled.HasValue || enabled.Value)
                                {
                                    // Direct users are not checked for duplicates here; only
                                    // addMembers skips users already present, matching them by SAM
                                    // name.
                                    users.Add(GetUserInfo((UserPrincipal)member));

                                    Diag.Utility.Trace(TraceEventType.Information, (int)Diag.TraceIds.AddedUser, null, null, "Adding user {0}.", member.Name);
                                }
                                else
                                    Diag.Utility.Trace(TraceEventType.Information, (int)Diag.TraceIds.UserDisabled, null, null, "The user {0} is disabled {1}", member.Name, uac);
                            }
                            else if (member is GroupPrincipal)
                            {
                                Diag.Utility.Trace(TraceEventType.Information, (int)Diag.TraceIds.AddedGroup, null, null, "Adding group {0}.", member.Name);
                                // Inside addMembers, users already in the list are skipped,
                                // whether they came from earlier direct members or from earlier
                                // nested groups.
                                addMembers(users, (GroupPrincipal)member);
                            }
                            else
                                Diag.Utility.Trace(TraceEventType.Information, (int)Diag.TraceIds.SkippedMember, null, null, "Skipped the member {0} because it is not a user or group.", member.Name);


                        }
                    }

                }
            }
            // Members that are neither users nor groups are traced and left out.
            return users;
        }

        #region Synchronizer

        /// <summary>
        /// Looks up any principal by SID string and keeps it only if it is a group. A user's SID,
        /// or an unknown SID, gives null through the as-cast and getGroup's null check.
        /// </summary>
        public GroupInfo GetGroupById(string id)
        {
            using (PrincipalContext context = GetContext())
            {
                using (Principal principal = Principal.FindByIdentity(context, IdentityType.Sid, id))
                {
                    GroupPrincipal groupPrincipal = principal as GroupPrincipal;
                    // Mapping happens inside the using blocks because the principal and the
                    // context are disposed as the method returns.
                    return getGroup(groupPrincipal);
                }
            }
        }

        /// <summary>
        /// Get user info using Windows Identity
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public UserInfo GetUserById(string id)
        {
            // Works like GetGroupById but for users. A non-user principal becomes null through the
            // as-cast and is handed to GetUserInfo, which must return null for it.
            using (PrincipalContext context = GetContext())
            {
                using (Principal principal = Principal.FindByIdentity(context, IdentityType.Sid, id))
                {
                    UserPrincipal userPrincipal = principal as UserPrincipal;
                    return GetUserInfo(userPrincipal);
                }
            }

        }


        public GroupInfo GetGroupByName(string name)
        {
            using (PrincipalContext context = GetContext())
            {
                // The name is matched as a SAM account name, the same form getGroup stores in
                // GroupInfo.Name, so a group read here can be found again by its Name.
                using (Principal principal = Principal.FindByIdentity(context, IdentityType.SamAccountName, name))
                {
                    GroupPrincipal groupPrincipal = principal as GroupPrincipal;
                    return getGroup(groupPrincipal);
                }
            }
        }


        /// <summary>
        /// Get user info using Windows Identity
        /// </summary>
        /// <param name="userName"></param>
        /// <returns></returns>
        public UserInfo GetUserByName(string userName)
        {
            using (PrincipalContext context = GetContext())
            {
                // The name is matched against the SAM name, which is the form getUser stores in
                // UserInfo.UserName.
                using (Principal principal = Principal.FindByIdentity(context, IdentityType.SamAccountName, userName))
                {
                    UserPrincipal userPrincipal = principal as UserPrincipal;
                    return GetUserInfo(userPrincipal);
                }
            }
        }
        #endregion


        #region AccountProvider

        /// <summary>
        /// Returns all users in a context
        /// </summary>
        /// <returns></returns>
        public IEnumerable<UserInfo> GetAllUsers()
        {
            List<UserInfo> userInfoList = new List<UserInfo>();
            using (PrincipalContext context = GetContext())
            {
                using (UserPrincipal userPrincipal = new UserPrincipal(context))
                {
                    // A wildcard SAM name makes this example principal match every user in the
                    // context.
                    userPrincipal.SamAccountName = "*";
                    using (PrincipalSearcher searcher = new PrincipalSearcher(userPrincipal))
                    {
                        using PrincipalSearchResult<Principal> principals = searcher.FindAll();
                        foreach (Principal p in principals)
                        {
                            // Each result goes through the subclass hook, so the domain provider
                            // may re-fetch a principal that lacks both a given name and a surname.
                            userInfoList.Add(GetUserInfo((UserPrincipal)p));
                        }
                    }
                }
            }

            // The list is returned after the searcher and context are disposed.
            return userInfoList;
        }
        #endregion


        #region ISyncAccountProvider
        /// <summary>
        /// Select which groups are permitted to define Employees
        /// </summary>
        public Collection<GroupInfo> EmployeeGroups { get { return _employeeGroups; } }

        /// <summary>
        /// Select which groups define you customers.
        /// Users in this group are herein always considered to be non-employees.
        /// </summary>
        public Collection<GroupInfo> CustomerGroups { get { return _customerGroups; } }

        /// <summary>
        /// Select which groups are permitted to admin your environment
        /// </summary>
        public Collection<GroupInfo> AdministratorGroups { get { return _administratorGroups; } }

        /// <summary>
        /// Created once per provider and never replaced. The properties return these same instances
        /// for callers to fill, and no code in this class reads them.
        /// </summary>
        Collection<GroupInfo> _employeeGroups = new Collection<GroupInfo>();
        Collection<GroupInfo> _customerGroups = new Collection<GroupInfo>();
        Collection<GroupInfo> _administratorGroups = new Collection<GroupInfo>();
        #endregion
    }
}
