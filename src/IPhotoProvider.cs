/*
 * Contract for providers that return a user's picture as a stream.
 */
using System.IO;
namespace Nordetra.Identity.Synchronization
{
    public interface IPhotoProvider
    {
        Stream GetPhoto(UserInfo user);

    }
}
