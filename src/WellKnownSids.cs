namespace Nordetra.Identity.Synchronization
{
    /// <summary>
    /// Well known SIDs from http://support.microsoft.com/kb/243330/EN-US/
    /// </summary>
    static class WellKnownSids
    {
        /// <summary>
        /// The SID of the built-in Everyone group.
        /// </summary>
        public const string Everyone = "S-1-1-0";
    }
}
