/*
 * Holds one shared trace channel for the project. It is a static DiagnosticUtility built over a
 * TraceSource, together with the event IDs that the account providers pass with each trace call.
 */
namespace Nordetra.Identity.Synchronization
{
    using System.Diagnostics;
    using Nordetra.Diagnostics;

    internal static class Diag
    {

        //Trace ID's from 400 - 499 belong to the Nordetra.Identity.Synchronization Project.
        public enum TraceIds
        {
            ListGroupMembers = 401,
            AddedUser = 402,
            AddedGroup = 403,
            UserDisabled = 404,
            SkippedMember = 405,
        }

        public static Nordetra.Diagnostics.DiagnosticUtility Utility
        {
            get { return _utility; }
        }

        /// <summary>
        /// The TraceSource starts at switch level Error. Application configuration can set a
        /// different level for this source name.
        /// </summary>
        private static Nordetra.Diagnostics.DiagnosticUtility _utility = new Nordetra.Diagnostics.DiagnosticUtility(new TraceSource("Nordetra.Identity.Synchronization", SourceLevels.Error));
    }
}
