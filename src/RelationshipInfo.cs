namespace Nordetra.Identity.Synchronization
{
    using System.Collections.Generic;
    using System.Collections.ObjectModel;

    /// <summary>
    /// One typed link from a user to other users, such as a manager; Users holds user ids.
    /// </summary>
    public class RelationshipInfo
    {
        /// <summary>
        /// A globally unique identifier for the relationship
        /// </summary>
        public string Id { get; private set; }
        /// <summary>
        /// A human readable description of the relationship
        /// Note: Relationships are unidirectional
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// The backlink to this relationshipName 
        /// Note: Relationships are unidirectional
        /// </summary>
        public string BacklinkName { get; private set; }

        /// <summary>
        /// The users who have a relationship to the user
        /// </summary>
        public ReadOnlyCollection<string> Users { get; private set; }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="id"></param>
        /// <param name="name"></param>
        /// <param name="backlinkName"></param>
        /// <param name="users"></param>
        public RelationshipInfo(string id, string name, string backlinkName, IEnumerable<string> users)
        {
            Id = id;
            Name = name;
            BacklinkName = backlinkName;
            // The list is copied first, so later changes to the caller's sequence do not show
            // through Users; a null users argument throws here.
            Users = new ReadOnlyCollection<string>(new List<string>(users));
        }



    }
}
