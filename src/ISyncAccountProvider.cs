using System.Collections.ObjectModel;

namespace Nordetra.Identity.Synchronization
{
    /// <summary>
    /// Group sets the sync logic uses to classify users as employees, customers or administrators.
    /// </summary>
    public interface ISyncAccountProvider
    {

        /// <summary>
        /// Choose which group(s) are your customers
        /// </summary>
        Collection<GroupInfo> CustomerGroups
        { get; }
        
        /// <summary>
        /// Choose which group contains your administrators
        /// </summary>
        Collection<GroupInfo> AdministratorGroups { get; }
        
     
        /// <summary>
        /// A collection of groups used to select employees.
        /// </summary>
        Collection<GroupInfo> EmployeeGroups
        {  get; }

    }
}
