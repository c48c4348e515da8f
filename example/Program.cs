/*
 * Runs three account providers, for the local machine, the computer's domain and a domain named
 * with credentials. For each one it prints every user with email address, groups, manager and
 * photo size, then every group with its members. Each provider is used only through
 * IAccountProvider, and through IPhotoProvider where it implements that.
 */
namespace Nordetra.Identity.Synchronization.Example
{
    using System;
    using System.IO;
    using System.Linq;

    /// <summary>
    /// Reads the local machine, the computer's domain and a named domain, as a synchronization
    /// program would.
    /// </summary>
    static class Program
    {
        static void Main()
        {
            Print("Local machine", new LocalWindowsAccountProvider(Guid.NewGuid()));
            Print("Computer's domain", new DomainWindowsAccountProvider(Guid.NewGuid()));
            Print("lab.example", new DomainWindowsAccountProvider(Guid.NewGuid(), new DomainOptions("administrator", "secret", "lab.example")));
        }

        static void Print(string title, IAccountProvider provider)
        {
            Console.WriteLine("== " + title);
            foreach (UserInfo user in provider.GetAllUsers())
            {
                Console.WriteLine("user {0} <{1}>", user.QualifiedUserName, user.EmailAddress);
                Console.WriteLine("  groups: " + String.Join(", ", provider.GetGroups(user).Select(g => g.QualifiedName)));
                // The manager is the relationship whose id is manager. Only its first user is
                // looked up by id and printed.
                RelationshipInfo manager = provider.GetRelationships(user).FirstOrDefault(r => r.Id == "manager");
                if (manager != null)
                    Console.WriteLine("  manager: " + provider.GetUserById(manager.Users[0]).QualifiedUserName);
                IPhotoProvider photos = provider as IPhotoProvider;
                // A using block accepts a null resource and then disposes nothing, so a provider
                // without IPhotoProvider and a user without a photo take the same path.
                using (Stream photo = photos == null ? null : photos.GetPhoto(user))
                {
                    if (photo != null)
                        Console.WriteLine("  photo: {0} bytes", photo.Length);
                }
            }
            foreach (GroupInfo group in provider.GetAllGroups())
                Console.WriteLine("group {0}: {1}", group.QualifiedName, String.Join(", ", provider.GetMembers(group).Select(u => u.QualifiedUserName)));
        }
    }
}
