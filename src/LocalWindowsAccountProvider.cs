/*
 * Points the shared Windows provider logic at the local machine's account store. Contexts open
 * against the machine, qualified names use the machine name, users map straight through getUser,
 * and no relationships are reported.
 */
namespace Nordetra.Identity.Synchronization
{
    using System;
    using System.Collections.Generic;
    using System.DirectoryServices.AccountManagement;

    /// <summary>
    /// Account Provider for the Local Windows Machine
    /// </summary>
    public class LocalWindowsAccountProvider : WindowsAccountProvider 
    {


        #region Constructors

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="id"></param>
        public LocalWindowsAccountProvider(Guid id)
            : base(id)
        {
        
        }
        #endregion

        #region WindowsAccountProvider Overrides

        protected override PrincipalContext GetContext()
        {
            // Each base-class query opens one of these and disposes it, so a new context is
            // returned on every call.
            return new PrincipalContext(ContextType.Machine);
        }

        protected override string GetNetBiosName()
        {
            return System.Environment.MachineName;
        }

        protected override UserInfo GetUserInfo(UserPrincipal principal)
        {
            // Passes null straight through, since getUser returns null for a null principal.
            return getUser(principal);
        }

        #endregion

        #region AccountProvider Implementation
        /// <summary>
        /// Cut Relationships Off at the knees
        /// </summary>
        /// <param name="user"></param>
        /// <returns></returns>
        public override IEnumerable<RelationshipInfo> GetRelationships(UserInfo user)
        {
            // Every user gets an empty array here, never null.
            return new RelationshipInfo[0];
        }
        #endregion
    }
}
