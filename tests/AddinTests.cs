using System.Linq;
using Microsoft.Office.Interop.Outlook;
using Microsoft.Win32;
using ShowAlias.Example;
using Xunit;

namespace ShowAlias.Tests
{
    // the add-in as the example host loads it into the stand-in Outlook
    public class AddinTests
    {
        /// <summary>
        /// A primary upper-case SMTP address, a secondary lower-case one and a non-SMTP X500 entry.
        /// The expected aliases in the tests appear without their prefixes.
        /// </summary>
        private static readonly string[] arrProxies = { "SMTP:john@corp.example", "smtp:sales@corp.example", "X500:/o=corp/cn=john" };
        private readonly Application oOutlook = new Application();

        private MAPIFolder Inbox => oOutlook.GetNamespace("MAPI").GetDefaultFolder(OlDefaultFolders.olFolderInbox);

        [Fact]
        public void RegisterWritesOutlooksAddinKeyAndUnregisterRemovesIt()
        {
            const string sKey = @"Software\Microsoft\Office\Outlook\Addins\ShowAlias.AddinModule";
            AddinModule.AddinRegister(typeof(AddinModule));
            using (RegistryKey oKey = Registry.CurrentUser.OpenSubKey(sKey)) {
                Assert.Equal("ShowAlias", oKey.GetValue("FriendlyName"));
                Assert.Equal(3, oKey.GetValue("LoadBehavior"));
            }
            AddinModule.AddinUnregister(typeof(AddinModule));
            Assert.Null(Registry.CurrentUser.OpenSubKey(sKey));
        }

        /// <summary>
        /// Case one finds the alias in a Cc header folded onto a tab-indented line. Case two finds
        /// the user only in a Received header's "for &lt;...&gt;" clause, because the To line names
        /// someone else. Case three uses a POP3 account and expects no tag. Case four has the user
        /// only as sender and expects no tag.
        /// </summary>
        [Theory]
        [InlineData(OlAccountType.olExchange, "To: Ann <ann@partner.example>\r\nCc: Bob <bob@partner.example>,\r\n\tSales <sales@corp.example>\r\nSubject: Order\r\n", "sales@corp.example")]
        [InlineData(OlAccountType.olExchange, "Received: from mx.partner.example\r\n\tby mail.corp.example\r\n\tfor <john@corp.example>; Thu, 10 Dec 2026\r\nTo: list@partner.example\r\n", "john@corp.example")]
        [InlineData(OlAccountType.olPop3, "To: John <john@corp.example>\r\n", null)]
        [InlineData(OlAccountType.olExchange, "From: John <john@corp.example>\r\nTo: Ann <ann@partner.example>\r\n", null)]
        public void IncomingMailIsTaggedWithTheAliasItWasReceivedAs(OlAccountType accountType, string sHeaders, string sAlias)
        {
            Program.Start(oOutlook);
            MailItem oMail = Program.Deliver(Inbox, accountType, arrProxies, sHeaders);
            // A tagged mail gets the category "Received as: " plus the alias, and an untagged one
            // keeps Categories null. The user property holds the bare alias, or is absent.
            Assert.Equal(sAlias == null ? null : "Received as: " + sAlias, oMail.Categories);
            Assert.Equal(sAlias, oMail.UserProperties.Find("Received As")?.Value);
        }

        [Fact]
        public void IncomingMailKeepsTheCategoriesItAlreadyHas()
        {
            Program.Start(oOutlook);
            MailItem oMail = Program.Deliver(Inbox, OlAccountType.olExchange, arrProxies, "To: John <john@corp.example>\r\n");
            oMail.Categories = "Work"; // the user files it under Work, then moves it out of the Inbox and back, twice
            // Removing and re-adding raises ItemAdd again each time. The category string must stay
            // exactly the same after both rounds, so the tag is appended after "Work" once and
            // never duplicated.
            for (int i = 0; i < 2; i++) {
                Inbox.Items.Remove(oMail);
                Inbox.Items.Add(oMail);
                Assert.Equal("Work, Received as: john@corp.example", oMail.Categories);
            }
        }

        [Fact]
        public void FirstActivationOnTheInboxAddsTheColumnAndPutsBackTheCurrentView()
        {
            // A plain View has no ViewFields, so OfType below skips it and only the three table
            // views are checked.
            Inbox.Views.Add(new View(Inbox, "Card")); // not a table view
            Program.Start(oOutlook);
            // Every table view gets a "Received As" column 40 wide. The indexer throws if the
            // column is missing, which also fails the test. The current view must still be
            // Compact, the one the Application constructor made current.
            Assert.All(Inbox.Views.OfType<TableView>(), oView => Assert.Equal(40, oView.ViewFields["Received As"].ColumnFormat.Width));
            Assert.Equal("Compact", Inbox.CurrentView.Name);
        }

        [Fact]
        public void FirstActivationOnAnotherFolderLeavesTheViewsAlone()
        {
            // The explorer first shows a folder other than the Inbox, so the activation inside
            // Start happens elsewhere.
            oOutlook.ActiveExplorer().CurrentFolder = new MAPIFolder();
            Program.Start(oOutlook);
            oOutlook.ActiveExplorer().CurrentFolder = Inbox;
            // A later activation on the Inbox must not add the column either. Each view keeps
            // exactly its three starting columns: From, Subject and Received.
            oOutlook.ActiveExplorer().Activate();
            Assert.All(Inbox.Views.Cast<TableView>(), oView => Assert.Equal(3, oView.ViewFields.Count));
        }

        [Fact]
        public void AfterShutdownNewMailIsNoLongerTagged()
        {
            // After OnBeginShutdown, a newly delivered mail must come out with no category.
            Program.Start(oOutlook).OnBeginShutdown();
            MailItem oMail = Program.Deliver(Inbox, OlAccountType.olExchange, arrProxies, "To: John <john@corp.example>\r\n");
            Assert.Null(oMail.Categories);
        }
    }
}
