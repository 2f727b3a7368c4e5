// The example host: does Outlook's part in loading ShowAlias, over the stand-in Outlook in stubs/.
using System;
using System.IO;
using Microsoft.Office.Interop.Outlook;
using Microsoft.Win32;

namespace ShowAlias.Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            // The first argument is the semicolon-separated proxy list and every later argument is
            // a message file, so fewer than two arguments cannot run; exit code 2 marks a usage
            // error, apart from the 1 returned when the add-in is not set to load.
            if (args.Length < 2) {
                Console.Error.WriteLine("usage: ShowAlias.Example.exe \"SMTP:you@corp.example;smtp:alias@corp.example\" message.eml ...");
                return 2;
            }
            //setup registers the add-in; Outlook loads it only when its LoadBehavior says so
            AddinModule.AddinRegister(typeof(AddinModule));
            // The key path must match the one registration writes under HKCU: the host name, then
            // Addins, then the module's ProgId. GetValue gives null when the value is absent and a
            // boxed int for a DWORD, so only a stored DWORD 3 passes object.Equals against 3.
            using (RegistryKey oKey = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Office\Outlook\Addins\ShowAlias.AddinModule"))
                if (oKey == null || !Equals(oKey.GetValue("LoadBehavior"), 3)) {
                    Console.Error.WriteLine("ShowAlias is not registered to load with Outlook");
                    return 1;
                }
            Application oOutlook = new Application();
            // Start has to run before any mail is delivered, so the module's handlers are in place
            // when the first item reaches the Inbox.
            AddinModule oModule = Start(oOutlook);
            MAPIFolder oInbox = oOutlook.GetNamespace("MAPI").GetDefaultFolder(OlDefaultFolders.olFolderInbox);
            string[] arrProxyAddresses = args[0].Split(';');
            for (int i = 1; i < args.Length; i++) {
                // Turning CRLF into LF lets one search find the blank line ending the header
                // block. For "To: a\n\nBody", iEnd is 5 and Substring(0, 6) gives "To: a\n",
                // keeping the last header's newline. A file with no blank line is passed whole as
                // headers.
                string sText = File.ReadAllText(args[i]).Replace("\r\n", "\n");
                int iEnd = sText.IndexOf("\n\n");
                MailItem oMail = Deliver(oInbox, OlAccountType.olExchange, arrProxyAddresses, iEnd < 0 ? sText : sText.Substring(0, iEnd + 1));
                // Find gives null when nothing added a property of that name, hence "none" in the
                // output.
                UserProperty oReceivedAs = oMail.UserProperties.Find("Received As");
                Console.WriteLine("{0}: Categories: {1}; Received As: {2}", Path.GetFileName(args[i]),
                    oMail.Categories ?? "none", oReceivedAs == null ? "none" : oReceivedAs.Value);
            }
            // Prints each view's column labels and widths, so any column added while the explorer
            // was activated shows up here with its width.
            foreach (TableView oView in oInbox.Views) {
                Console.Write("view {0}:", oView.Name);
                foreach (ViewField oField in oView.ViewFields)
                    Console.Write(" {0} ({1})", oField.ColumnFormat.Label, oField.ColumnFormat.Width);
                Console.WriteLine();
            }
            Console.WriteLine("current view: " + oInbox.CurrentView.Name);
            // Raises AddinBeginShutdown so the module can unhook itself before the program exits.
            oModule.OnBeginShutdown();
            return 0;
        }

        //load the add-in into Outlook and activate Outlook's explorer
        public static AddinModule Start(Application oOutlook)
        {
            // The order matters: OnConnection hooks each ADXOutlookAppEvents in the module's
            // container to the explorer's Activated event, and Activate then raises it. Activating
            // before OnConnection would reach no handler.
            AddinModule oModule = new AddinModule();
            oModule.OnConnection(oOutlook);
            oModule.OnStartupComplete();
            oOutlook.ActiveExplorer().Activate();
            return oModule;
        }

        //a received message arrives in the Inbox through an account whose user has these proxy addresses
        public static MailItem Deliver(MAPIFolder oInbox, OlAccountType accountType, string[] arrProxyAddresses, string sHeaders)
        {
            // The account's current user carries the proxy addresses, and the mail carries the
            // header text and that account. Everything is set before Items.Add, because Add raises
            // ItemAdd at once, and any handler reads the mail as it is at that moment.
            Account oAccount = new Account { AccountType = accountType };
            oAccount.CurrentUser.AddressEntry.PropertyAccessor.SetProperty("http://schemas.microsoft.com/mapi/proptag/0x800F101E", arrProxyAddresses);
            MailItem oMail = new MailItem { Sent = true, SendUsingAccount = oAccount };
            oMail.PropertyAccessor.SetProperty("http://schemas.microsoft.com/mapi/proptag/0x007D001F", sHeaders);
            oInbox.Items.Add(oMail);
            return oMail;
        }
    }
}
