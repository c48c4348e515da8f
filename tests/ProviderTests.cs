/*
 * Checks the Windows account providers against the directory file the stubs read. The tests cover
 * which users and groups each provider lists, how names are qualified, nested group membership in
 * both directions, manager relationships, photos, equality of user and group records, and the
 * trace filtering of DiagnosticUtility. A separate collection holds the one test that changes an
 * application setting, so that test does not run in parallel with the rest.
 */
namespace Nordetra.Identity.Synchronization.Tests
{
    using System;
    using System.Configuration;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using Nordetra.Diagnostics;
    using Xunit;

    /// <summary>
    /// The providers' jobs, read from stubs/directory.ldif: the local machine and corp.example, the
    /// computer's domain.
    /// </summary>
    public class ProviderTests
    {
        /// <summary>
        /// xUnit builds a new class instance for each test, so every test gets its own pair of
        /// providers.
        /// </summary>
        readonly LocalWindowsAccountProvider _local = new LocalWindowsAccountProvider(Guid.NewGuid());
        readonly DomainWindowsAccountProvider _corp = new DomainWindowsAccountProvider(Guid.NewGuid());

        [Fact]
        public void GetAllUsers_QualifiesLocalUsersWithTheMachineName()
        {
            // Assert.Equal compares sequences element by element, so this test and the other
            // sequence tests also fix the order in which providers yield results. The machine name
            // comes from the running host.
            Assert.Equal(new[] { Environment.MachineName + "\\localadmin", Environment.MachineName + "\\kiosk" },
                _local.GetAllUsers().Select(u => u.QualifiedUserName));
        }

        [Fact]
        public void GetAllGroups_LeavesOutDistributionGroups()
        {
            Assert.Equal(new[] { "Staff", "Engineering" }, _corp.GetAllGroups().Select(g => g.Name));
        }

        [Fact]
        public void GetUser_BySidAndByName_NullForUnknownOrGroupName()
        {
            UserInfo ann = _corp.GetUserByName("ann");
            Assert.Equal("S-1-5-21-3623811015-3361044348-30300820-1101", ann.Id);
            Assert.Equal("CORP\\ann", ann.QualifiedUserName);
            Assert.Equal("ann", _corp.GetUserById(ann.Id).UserName);
            Assert.Null(_corp.GetUserByName("nobody"));
            // Staff names a group, so a user lookup by that name must not match it.
            Assert.Null(_corp.GetUserByName("Staff"));
        }

        [Fact]
        public void GetGroup_BySidAndByName()
        {
            GroupInfo staff = _corp.GetGroupByName("Staff");
            Assert.Equal("CORP\\Staff", staff.QualifiedName);
            Assert.Equal("Everyone on the payroll", _corp.GetGroupById(staff.Id).Description);
        }

        [Fact]
        public void GetGroups_IncludesNestedGroups_DropsOtherDomainsAndLocalGroups()
        {
            // ben is in Engineering, which is in Staff, and in LAB's Lab Users and the local Administrators.
            Assert.Equal(new[] { "Engineering", "Staff" }, _corp.GetGroups(_corp.GetUserByName("ben")).Select(g => g.Name));
            Assert.Equal(new[] { "Administrators", "Users" }, _local.GetGroups(_local.GetUserByName("localadmin")).Select(g => g.Name));
        }

        [Fact]
        public void GetMembers_SkipsDisabledUsersAndComputers_AddsNestedUsersOnce()
        {
            // ann and carl come first, then ben, who reaches Staff only through Engineering. Each
            // user appears once, however many paths lead to them.
            Assert.Equal(new[] { "ann", "carl", "ben" }, _corp.GetMembers(_corp.GetGroupByName("Staff")).Select(u => u.UserName));
        }

        [Fact]
        public void GetRelationships_GivesTheManagersSid()
        {
            // Assert.Single checks that there is exactly one relationship and returns it for the
            // next assertion.
            RelationshipInfo manager = Assert.Single(_corp.GetRelationships(_corp.GetUserByName("ann")));
            Assert.Equal(_corp.GetUserByName("carl").Id, Assert.Single(manager.Users));
            Assert.Empty(_corp.GetRelationships(_corp.GetUserByName("carl")));
            Assert.Empty(_local.GetRelationships(_local.GetUserByName("kiosk")));
        }

        [Fact]
        public void GetPhoto_ReturnsTheJpegPhoto_NullWithoutOne()
        {
            // Because of the cast, the test fails with an InvalidCastException if the provider
            // returns another stream type.
            using (MemoryStream photo = (MemoryStream)_corp.GetPhoto(_corp.GetUserByName("ann")))
                Assert.Equal(Convert.FromBase64String("/9j/4AAQSkZJRgABAQAAAQABAAD/2Q=="), photo.ToArray());
            Assert.Null(_corp.GetPhoto(_corp.GetUserByName("carl")));
        }

        [Fact]
        public void DomainOptions_ReadTheNamedDomainWithItsNetBiosName()
        {
            // Qualified names use LAB, not the DNS name lab.example given to the options.
            DomainWindowsAccountProvider lab = new DomainWindowsAccountProvider(Guid.NewGuid(), new DomainOptions("administrator", "secret", "lab.example"));
            Assert.Equal("LAB\\lee", Assert.Single(lab.GetAllUsers()).QualifiedUserName);
            Assert.Equal("LAB\\Lab Users", Assert.Single(lab.GetAllGroups()).QualifiedName);
        }

        [Fact]
        public void UserInfoAndGroupInfo_CompareEqualByIdAlone()
        {
            // The same id with a different name, description and qualified name compares equal.
            // The same name with different ids does not.
            Assert.Equal(new GroupInfo("S-1-5-32-544", "Administrators"), new GroupInfo("S-1-5-32-544", "Admins", null, "HOST\\Admins"));
            Assert.NotEqual(new GroupInfo("S-1-5-32-544", "Users"), new GroupInfo("S-1-5-32-545", "Users"));
            UserInfo ann = _corp.GetUserByName("ann");
            // A user record that carries only ann's id, with every other field null or different,
            // still equals ann.
            Assert.Equal(ann, new UserInfo(null, ann.Id, "other", null, null, null, null, null, null, null, null, null));
            Assert.NotEqual(ann, _corp.GetUserByName("carl"));
        }

        [Fact]
        public void DiagnosticUtility_WritesOnlyEventsAtOrAboveTheSourceLevel()
        {
            StringWriter writer = new StringWriter();
            // At level Warning the source passes Warning, Error and Critical events, so the
            // Information event below is dropped.
            TraceSource source = new TraceSource("Tests", SourceLevels.Warning);
            // Removing the default listener leaves the StringWriter as the only output.
            source.Listeners.Clear();
            source.Listeners.Add(new TextWriterTraceListener(writer));
            DiagnosticUtility utility = new DiagnosticUtility(source);

            utility.Trace(TraceEventType.Warning, 405, null, null, "Skipped the member {0}.", "WS01");
            utility.Trace(TraceEventType.Information, 402, null, null, "Adding user {0}.", "ann");
            source.Flush();

            // TextWriterTraceListener writes the source name, event type and id as a header before
            // the message, which gives this exact text.
            Assert.Equal("Tests Warning: 405 : Skipped the member WS01." + Environment.NewLine, writer.ToString());
        }
    }

    /// <summary>
    /// DisableParallelization keeps this collection from running in parallel with any other test
    /// collection.
    /// </summary>
    [CollectionDefinition("AppSettings", DisableParallelization = true)]
    public class AppSettingsCollection
    {
    }

    /// <summary>
    /// Changes a process-wide setting, so it runs alone.
    /// </summary>
    [Collection("AppSettings")]
    public class AppSettingsTests
    {
        [Fact]
        public void UseWindowsAccountDescriptionAsEmailAddress_TakesTheDescription()
        {
            LocalWindowsAccountProvider local = new LocalWindowsAccountProvider(Guid.NewGuid());
            // Without the setting, the kiosk account has no email address.
            Assert.Null(local.GetUserByName("kiosk").EmailAddress);
            ConfigurationManager.AppSettings["UseWindowsAccountDescriptionAsEmailAddress"] = "true";
            try
            {
                Assert.Equal("kiosk@corp.example", local.GetUserByName("kiosk").EmailAddress);
            }
            finally
            {
                // Resets the setting even when the assertion fails, so later tests see the
                // default.
                ConfigurationManager.AppSettings["UseWindowsAccountDescriptionAsEmailAddress"] = null;
            }
        }
    }
}
