namespace Nordetra.Identity.Synchronization
{
    using System;

    /// <summary>
    /// A user read from an account provider, keeping a reference to the provider it came from.
    /// Equality and hashing use only Id, so users from two sources with the same Id compare equal.
    /// </summary>
    public class UserInfo
    {
        /// <summary>
        /// The account server containing the user
        /// </summary>
        public IAccountProvider Source { get; private set; }

        /// <summary>
        /// A globally unique identifier for the user
        /// </summary>
        public String Id { get; private set; }

        /// <summary>
        /// The email address
        /// </summary>
        public String EmailAddress { get; private set; }

        /// <summary>
        /// The plain login id eg <user-name>
        /// </summary>
        public string UserName { get; private set; }
        /// <summary>
        /// The given name or first name.
        ///</summary>
        public string GivenName { get; private set; }
        /// <summary>
        ///  The surname, family name, or last name.
        /// </summary>
        public string SurName { get; private set; }

        /// <summary>
        /// A user work title such as Software Design Engineer
        /// </summary>
        public string Title { get; private set; }

        /// <summary>
        /// A user office location, typically office number
        /// </summary>
        public string Location { get; private set; }


        /// <summary>
        /// A user work phone
        /// </summary>
        public string Phone { get; private set; }


        /// <summary>
        /// A user cell phone
        /// </summary>
        public string CellPhone { get; private set; }

        /// <summary>
        /// Operating unit
        /// </summary>
        public string Department { get; private set; }

        /// <summary>
        /// Preferred display name
        /// </summary>
        public string DisplayName { get; private set; }

        /// <summary>
        /// A name fully qualified within your addressing space eg <domain/machine-name>\<user-name> or <email-name>
        /// </summary>
        public string QualifiedUserName { get; private set; }



        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="source"></param>
        /// <param name="id"></param>
        /// <param name="userName"></param>
        /// <param name="emailAddress"></param>
        /// <param name="givenName"></param>
        /// <param name="surName"></param>
        /// <param name="title"></param>
        /// <param name="location"></param>
        /// <param name="phone"></param>
        /// <param name="cell"></param>
        /// <param name="displayName"></param>
        /// <param name="department"></param>
        public UserInfo(

            IAccountProvider source,
            String id,
            String userName,
            String emailAddress,
            String givenName,
            String surName,
            String title,
            String location,
            String phone,
            String cell,
            String displayName,
            String department)
        {

            Source = source;
            EmailAddress = emailAddress;
            UserName = userName;
            Id = id;
            GivenName = givenName;
            SurName = surName;
            Title = title;
            Location = location;
            Phone = phone;
            CellPhone = cell;
            DisplayName = displayName;
            Department = department;
            // This overload has no qualified name, so the plain user name is stored there too, for
            // example "jsmith" rather than "HOST\jsmith".
            QualifiedUserName = userName;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="source"></param>
        /// <param name="id"></param>
        /// <param name="userName"></param>
        /// <param name="emailAddress"></param>
        /// <param name="givenName"></param>
        /// <param name="surName"></param>
        /// <param name="title"></param>
        /// <param name="location"></param>
        /// <param name="phone"></param>
        /// <param name="cell"></param>
        /// <param name="displayName"></param>
        /// <param name="department"></param>
        /// <param name="qualifiedUserName"></param>
        public UserInfo(

            IAccountProvider source,
            String id,
            String userName,
            String emailAddress,
            String givenName,
            String surName,
            String title,
            String location,
            String phone,
            String cell,
            String displayName,
            String department,
            String qualifiedUserName)
        {

            Source = source;
            EmailAddress = emailAddress;
            UserName = userName;
            Id = id;
            GivenName = givenName;
            SurName = surName;
            Title = title;
            Location = location;
            Phone = phone;
            CellPhone = cell;
            DisplayName = displayName;
            Department = department;
            // Callers build this as NETBIOS\samAccountName, for example "CONTOSO\jsmith".
            QualifiedUserName = qualifiedUserName;
        }

        #region Overrides
        /// <summary>
        /// A null Id on this instance throws here rather than returning false.
        /// </summary>
        public override bool Equals(object obj)
        {
            // Check for null values and compare run-time types.
            UserInfo other = obj as UserInfo;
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
