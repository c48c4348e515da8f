using System;
using System.Collections.Generic;
namespace Nordetra.Identity.Synchronization
{
    /// <summary>
    /// The read-only view of an account source. Ids are the strings that providers put into
    /// UserInfo.Id and GroupInfo.Id.
    /// </summary>
    public interface IAccountProvider
    {
        /// <summary>
        /// A unique identifier for this provider
        /// </summary>
        Guid Id { get; set; }
        /// <summary>
        /// A friendly name for this provider
        /// </summary>
        String Name { get; set; }

        /// <summary>
        /// Returns a role by ID or null.
        /// </summary>
        /// <param name="id">The ID of the role to return.</param>
        /// <returns></returns>
        GroupInfo GetGroupById(string id);

        /// <summary>
        /// Returns a user by ID or null.
        /// </summary>
        /// <param name="id">The ID of the user to return.</param>
        /// <returns></returns>
        UserInfo GetUserById(string id);

        /// <summary>
        /// Returns a group by name or null.
        /// </summary>
        /// <param name="roleName">The name of the group to return.</param>
        /// <returns></returns>
        GroupInfo GetGroupByName(string roleName);

        /// <summary>
        /// Returns a user by name or null.
        /// </summary>
        /// <param name="userName">The name of the user to return.</param>
        /// <returns></returns>
        UserInfo GetUserByName(string userName);


        /// <summary>
        /// Returns all users in a context
        /// </summary>
        /// <returns></returns>
        IEnumerable<UserInfo> GetAllUsers();

        /// <summary>
        /// Returns all groups in a context
        /// </summary>
        /// <returns></returns>
        IEnumerable<GroupInfo> GetAllGroups();

        /// <summary>
        /// Return all groups a user is a member of.
        /// </summary>
        /// <param name="user"></param>
        /// <returns></returns>
        IEnumerable<GroupInfo> GetGroups(UserInfo user);

        /// <summary>
        /// Return the list of users in a group.
        /// </summary>
        /// <param name="role"></param>
        /// <returns></returns>
        IEnumerable<UserInfo> GetMembers(GroupInfo role);

        /// <summary>
        /// Returns the typed links from this user to other users by user id; the result may be
        /// empty.
        /// </summary>
        IEnumerable<RelationshipInfo> GetRelationships(UserInfo user);

    }
}
