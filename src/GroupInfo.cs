namespace Nordetra.Identity.Synchronization
{
    using System;

    /// <summary>
    /// A group read from an account source. Two instances are equal when their Id strings match,
    /// whatever their names say.
    /// </summary>
    public class GroupInfo
    {
        /// <summary>
        /// A globally unique identifier for the group
        /// </summary>
        public String Id { get; private set; }

        /// <summary>
        /// A common name for the group
        /// </summary>
        public String Name { get; private set; }

        /// <summary>
        /// Your description of the group
        /// </summary>
        public String Description { get; private set; }

        /// <summary>
        /// A name fully qualified within your addressing space 
        /// </summary>
        public String QualifiedName { get; private set; }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="id"></param>
        /// <param name="name"></param>
        public GroupInfo(string id, String name)
        {
            Id = id;
            // With no qualified name given, the plain name doubles as the qualified name.
            Name = QualifiedName = name;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="id"></param>
        /// <param name="name"></param>
        /// <param name="description"></param>
        /// <param name="qualifiedName"></param>
        public GroupInfo(string id, String name, string description, String qualifiedName)
        {
            Id = id;
            Name = name;
            Description = description;
            QualifiedName = qualifiedName;
        }

        #region Overrides
        /// <summary>
        /// Equality rests on Id alone, so an instance built with a null Id throws here and in
        /// GetHashCode.
        /// </summary>
        public override bool Equals(object obj)
        {
            // Check for null values and compare run-time types.
            GroupInfo other = obj as GroupInfo;
            if (other == null)
                return false;

            return Id.Equals(other.Id);
        }

        public override int GetHashCode()
        {
            return Id.GetHashCode();
        }

        #endregion
    }
}
