/*
 * Tags each new mail item in the Outlook Inbox with the SMTP alias of the current Exchange user
 * that it was delivered to, and shows that alias as a column in the Inbox table views. At startup
 * the Inbox folder and its Items collection are stored in fields, ItemAdd is hooked, and the
 * Inbox's current view name is recorded in a hex form. Each added item goes to
 * HandleIngoingMessage, which asks GetRealRecipient to match the user's proxy addresses against
 * the message's transport headers, then writes a "Received as:" category and a "Received As" text
 * property and saves. On the first explorer activation, if that explorer shows the Inbox,
 * ModifyView adds the column to every table view and reapplies the recorded view. Shutdown unhooks
 * ItemAdd and releases the stored COM objects, so startup must have run before the other handlers
 * use the Inbox fields.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using AddinExpress.MSO;
using Microsoft.Office.Interop.Outlook;

namespace ShowAlias
{
	/// <summary>
	/// ADD-IN Express Add-in Module
	/// </summary>
	[GuidAttribute("04422BF0-B206-4D0B-B1C1-F3FDF953B2AC"),
	ProgId("ShowAlias.AddinModule")]
	public partial class AddinModule : AddinExpress.MSO.ADXAddinModule
	{
		/// <summary>
		/// Created by InitializeComponent, or by GetContainer if still null, and owns
		/// adxOutlookAppEvents1 so that Dispose releases it.
		/// </summary>
		private System.ComponentModel.IContainer components;
        private AddinExpress.MSO.ADXOutlookAppEvents adxOutlookAppEvents1;
        /// <summary>
        /// Cleared on the first explorer activation whatever folder it shows, so ModifyView runs at
        /// most once per session and only if that first explorer is on the Inbox.
        /// </summary>
        private bool firstTime = true;
        /// <summary>
        /// Hex string of the UTF-16 bytes of the Inbox's view name at startup plus "0000"; a view
        /// named "Ab" gives bytes 41 00 62 00 and so "410062000000". Stays null if the name could
        /// not be read, which turns off view restoring.
        /// </summary>
        private string sInitialCurrentViewName = null;
        /// <summary>
        /// Used both as the user property name written on each tagged message and as the view field
        /// name added to table views, so the column shows that property.
        /// </summary>
        private const string UserPropName = "Received As";
        private Microsoft.Office.Interop.Outlook.MAPIFolder oInboxItemsFolder = null; //folder to watch for incoming mail
        /// <summary>
        /// Held in a field for the add-in's lifetime so the ItemAdd subscription stays attached to
        /// a live object; shutdown unhooks and releases it.
        /// </summary>
        private Microsoft.Office.Interop.Outlook.Items oInboxItems = null; //watch collection
        /// <summary>
        /// Reused: GetRealRecipient first points it at the mail item's accessor and then at the
        /// current user's address entry accessor.
        /// </summary>
        private Microsoft.Office.Interop.Outlook.PropertyAccessor oPropertyAccessor = null;
        private Microsoft.Office.Interop.Outlook.MailItem oMailItem = null;
        private Microsoft.Office.Interop.Outlook.NameSpace oNS = null;
		public AddinModule()
		{
			//
			// MUST call this method to enable Add-in Express in your project!
			//
			System.Windows.Forms.Application.EnableVisualStyles();
			// Wires the explorer-activate, startup-complete and begin-shutdown handlers that drive
			// the rest of this class.
			InitializeComponent();
			//
		}

		//Required by Add-in Express
		// Do not delete
		public override System.ComponentModel.IContainer GetContainer()
		{
			if (components == null)
				components = new System.ComponentModel.Container();
			return components;
		}

		[ComRegisterFunction()]
		public static void  AddinRegister(System.Type  t)
		{
			// Runs during COM registration of the assembly and hands the type to Add-in Express.
			ADXAddinModule.ADXRegister(t);
		}
		[ComUnregisterFunction()]
		public static void  AddinUnregister(System.Type  t)
		{
			ADXAddinModule.ADXUnregister(t);
		}		

		public override void UninstallControls()
		{
			base.UninstallControls();
		}

		// Add-in Express Add-in Module have static Current property
		// which returns an instance of your Add-in Module class - AddinModule
		public static AddinModule CurrentInstance
		{
			get
			{
				return ADXAddinModule.CurrentInstance as AddinModule;
			}
		}

		// Add-in Express Add-in Module have typed HostApplication property
		// which returns a typed application object
		// Word, 
		// Excel, 
		// Outlook, 
		// Access,
		// MSProject,
		// InfoPath,
		// Visio,
		// PowerPoint
		// HostApplication property is similar to the Application property of your
		// AddIn object in VSTO Add-in projects
		public Microsoft.Office.Interop.Outlook._Application OutlookApp
		{
			get
			{
				// Null when the host is not Outlook, which makes the startup handler's
				// GetNamespace call throw and be swallowed, leaving the Inbox unwatched.
				return HostApplication as Microsoft.Office.Interop.Outlook._Application;
			}
		}

        //handle adding new items to Inbox
        private void oInboxItems_ItemAdd(object Item) {
            // Runs for every item Outlook adds to the Inbox, including non-mail items, which the
            // handler skips.
            HandleIngoingMessage(Item);
        }

        //here we can do everything with the new mail item
        private void HandleIngoingMessage(object Item)
        {
            // Reset first so a non-mail item such as a meeting request leaves null and is ignored.
            oMailItem = null;
            try
            {
                oMailItem = Item as MailItem;
            }
            catch { }
            if (oMailItem != null) {
                // Null or empty when no alias matched, in which case the item is left untouched
                // and not saved.
                string sAlias = GetRealRecipient(oMailItem);
                if (!String.IsNullOrEmpty(sAlias)) {
                    //keep the categories the message already has, and add ours once
                    string sCategory = "Received as: " + sAlias;
                    if (String.IsNullOrEmpty(oMailItem.Categories))
                        oMailItem.Categories = sCategory;
                    else if (!Array.Exists(oMailItem.Categories.Split(','), s => s.Trim() == sCategory))
                        oMailItem.Categories += ", " + sCategory;
                    // The third argument also adds the property to the folder's fields, which the
                    // view column from ModifyView displays; if Add throws, the value is skipped
                    // but the category is still saved.
                    UserProperty oUserProperty = null;
                    try { oUserProperty = oMailItem.UserProperties.Add(UserPropName, OlUserPropertyType.olText, true); }
                    catch { }
                    if (oUserProperty != null)
                        oUserProperty.Value = sAlias;
                    // A save failure is swallowed, so the category and property may stay only in
                    // memory.
                    try { oMailItem.Save(); }
                    catch { }
                }
            }
        }

        //try to dig in mail details to find out to whom the message was addressed
        private string GetRealRecipient(MailItem oMailItem)
        {
            // Stays null unless an alias matches, which covers unsent items, non-Exchange accounts
            // and missing headers.
            string sNameToReturn = null;
            List<string> lAliases = new List<string>();
            Account oAccount = null;
            Recipient oRecipient = null;
            
            if (oMailItem != null && oMailItem.Sent) {  
                string sLastRecipSMTP = null;
                string sTransHeaders = null;
                oPropertyAccessor = oMailItem.PropertyAccessor;
                byte[] bTransHeaders = null;
                // Read as bytes, turned into a hex string by BinaryToString, split on the text
                // "01" and the last piece kept; for "AB01CD" the pieces are "AB" and "CD", so
                // sLastRecipSMTP becomes "CD". Only the second matching pass uses it, and null
                // never matches there.
                try { bTransHeaders = oPropertyAccessor.GetProperty("http://schemas.microsoft.com/mapi/proptag/0x002C0102") as byte[]; }
                catch {}
                if (bTransHeaders != null){
                    try { sTransHeaders = oPropertyAccessor.BinaryToString(bTransHeaders); } catch { }
                    if (!String.IsNullOrEmpty(sTransHeaders)) {
                        string[] arrSeparators = {"01"};
                        string[] arrTransHeaderParts = sTransHeaders.Split(arrSeparators,StringSplitOptions.RemoveEmptyEntries);
                        if (arrTransHeaderParts.Length > 0) {
                            sLastRecipSMTP = arrTransHeaderParts[arrTransHeaderParts.Length-1].Trim();
                        }
                    }
                }
                //final recipient (you)
                string sMessageHeaders = null;
                try { oAccount = oMailItem.SendUsingAccount; } catch { }
                // Only Exchange accounts are handled; for any other account the method releases
                // the account and returns null.
                if (oAccount != null && oAccount.AccountType == OlAccountType.olExchange) {
                    // Throws and is swallowed when the property is missing, leaving
                    // sMessageHeaders null and skipping all matching.
                    try { sMessageHeaders = oPropertyAccessor.GetProperty("http://schemas.microsoft.com/mapi/proptag/0x007D001F").ToString(); } catch { } //PR_TRANSPORT_MESSAGE_HEADERS
                    try { oRecipient = oAccount.CurrentUser; } catch { }
                    if (oRecipient != null) {
                        AddressEntry oAe = null;
                        try { oAe = oRecipient.AddressEntry; }
                        catch {}
                        if (oAe != null) {
                            // From here oPropertyAccessor belongs to the user's address entry, not
                            // the mail item.
                            oPropertyAccessor = oAe.PropertyAccessor;
                            string[] arrSMTPAes = null;
                            try { arrSMTPAes = oPropertyAccessor.GetProperty("http://schemas.microsoft.com/mapi/proptag/0x800F101E") as String[]; }
                            catch {} //PR_EMS_AB_PROXY_ADDRESSES
                            if (arrSMTPAes != null) {
                                //by this moment PR_EMS_AB_PROXY_ADDRESSES are all defined and all are safely can be extracted from those MAIL RFC822 headers as alternative addresses
                                foreach (string sAe in arrSMTPAes) {
                                    if (!String.IsNullOrEmpty(sAe) && sAe.Length > 5) {
                                        string sAlias = sAe.Substring(5).Trim();
                                        if (sAe.ToLower().StartsWith("smtp:")) {
                                            if (!String.IsNullOrEmpty(sAlias))
                                            {
                                                lAliases.Add(sAlias);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // lAliases is never null here; the test really requires headers and at least
                    // one alias.
                    if (!String.IsNullOrEmpty(sMessageHeaders) && lAliases != null && lAliases.Count > 0) {
                        bool bFound = false;
                        int iAES = lAliases.Count;
                        // Pass 1 checks every alias against the header line holding its match;
                        // pass 2 compares aliases with sLastRecipSMTP, so header-line evidence is
                        // tried first.
                        for (int k = 1; k <=2; k++)
                        { //two matching cycle iterations
                            for (int i = 0; i < iAES; i++)
                            {
                                string sAlias = lAliases[i];
                                string sFind = "<" + sAlias + ">";
                                // Takes the last occurrence, ignoring case; an alias that never
                                // appears in angle brackets is skipped in both passes.
                                int iSearch = sMessageHeaders.LastIndexOf(sFind, StringComparison.CurrentCultureIgnoreCase);
                                if (iSearch > -1) {
                                    string sSearchData = sMessageHeaders;
                                    int iBack = iSearch;
                                    // Walks back to the start of the header line holding the
                                    // match, passing over a newline followed by a tab (a folded
                                    // continuation) and any newline within three characters before
                                    // the match. The slice runs from after that newline to the
                                    // closing ">", then folds become spaces and CR, LF and quotes
                                    // are dropped. If no such newline is found, sSearchData stays
                                    // the whole header text.
                                    do
                                    {
                                        iBack = sMessageHeaders.LastIndexOf("\n", iBack);
                                        if (iBack > 0 && iBack < iSearch - 3 && sSearchData.Substring(iBack + 1, 1) != "\t") {
                                            sSearchData = sSearchData.Substring(iBack + 1, iSearch - iBack + sAlias.Length + 1);
                                            sSearchData = sSearchData.Replace("\n\t", " ");
                                            sSearchData = sSearchData.Replace("\n", "").Trim();
                                            sSearchData = sSearchData.Replace("\r", "").Trim();
                                            sSearchData = sSearchData.Replace("\"", "").Trim();
                                            break;
                                        }
                                        iBack -= 1;
                                    }
                                    while (iBack > 0);
                                    if (k == 1)
                                    {
                                        bool bValid = sSearchData.StartsWith("To:", StringComparison.CurrentCultureIgnoreCase) || sSearchData.StartsWith("CC:", StringComparison.CurrentCultureIgnoreCase);
                                        if (bValid) {
                                            if (sSearchData.IndexOf(sFind, StringComparison.CurrentCultureIgnoreCase) > -1) {
                                                sNameToReturn = sAlias;
                                                bFound = true;
                                                break;
                                            }
                                        } else if (sSearchData.StartsWith("Received:", StringComparison.CurrentCultureIgnoreCase)) {
                                            sSearchData = sSearchData.Replace(" ", "").Trim();
                                            if (sSearchData.IndexOf("for" + sFind, StringComparison.CurrentCultureIgnoreCase) > -1) {
                                                sNameToReturn = sAlias;
                                                bFound = true;
                                                break;
                                            }
                                        }
                                    }
                                    else if (k == 2 && String.Compare(sLastRecipSMTP, sAlias, true) == 0)
                                    {
                                        sNameToReturn = sAlias;
                                        bFound = true;
                                        break; //alias is a valid SMTP and hasn't been recognized except part of "Received:" line
                                    }
                                }
                                // This leaves only the alias loop; the pass loop still enters pass
                                // 2, where bFound being true stops it after the first alias, which
                                // replaces the result if that alias equals sLastRecipSMTP.
                                if (bFound) {
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            // Only the account is released here, fully, before returning.
            NAR(oAccount);
            return sNameToReturn;
        }

        //release no longer used objects to avoid staled ones
        private void NAR(object o)
        {
            // Calls ReleaseComObject until the count reaches zero, capped at 51 calls. Setting o
            // to null clears only the parameter, so callers null their own fields afterwards, as
            // shutdown does.
            if (o != null && Marshal.IsComObject(o))
            {
                try
                {
                    int cnt = 1;
                    int loopCnt = 0;
                    while (cnt > 0) { cnt = Marshal.ReleaseComObject(o); loopCnt++; if (loopCnt > 50) { break; } }
                }
                finally { o = null; }
            }
        }

        //make specific modification form mail views (table views)
        private void ModifyView() {
            // Reads the views of the Inbox field, so startup must have set oInboxItemsFolder.
            Views oViews = null;
            try { oViews = oInboxItemsFolder.Views; }
            catch {}
            if (oViews != null) { 
                foreach (object oView in oViews) {
                    TableView oTableView = oView as TableView;
                    if (oTableView != null) {
                        // Each table view is applied before its fields are read, so the Inbox ends
                        // up showing the last table view until the loop below switches back;
                        // wait(1) pumps messages in between.
                        oTableView.Apply();
                        wait(1);
                        int iCount = 0;
                        try { iCount = oTableView.ViewFields.Count; }
                        catch {}
                        // Views whose field count is zero or unreadable are left unchanged.
                        if (iCount > 0) {
                            ViewField oExists = null;
                            // The indexer throws for a missing field, which is caught and leaves
                            // null, so only views lacking the column get it, at width 40, followed
                            // by a save.
                            try { oExists = oTableView.ViewFields[UserPropName]; }
                            catch {}
                            if (oExists == null) {
                                try { oExists = oTableView.ViewFields.Add(UserPropName); }
                                catch { }
                                if (oExists != null) {
                                    oExists.ColumnFormat.Width = 40;
                                    oTableView.Save();
                                    oExists = null;
                                }
                            }
                        }
                    }
                }
                // Skipped when the startup view name could not be read, leaving the last applied
                // table view current.
                if (sInitialCurrentViewName != null) {
                    foreach (Microsoft.Office.Interop.Outlook.View oView in oViews) {
                        if (oView != null) {
                            string sViewName = null;
                            try {
                                // Encoded exactly as at startup so the strings can match; only the
                                // first view with a matching name is applied.
                                byte[] bytes = System.Text.Encoding.Unicode.GetBytes(oView.Name);
                                sViewName = BitConverter.ToString(bytes).Replace("-", "") + "0000";
                            }
                            catch { }
                            if (String.Compare(sViewName, sInitialCurrentViewName, true) == 0) {
                                oView.Apply();
                                break;
                            }
                        }
                    }
                }
            }
        }

        //because Current Explorer possibly won't available right under Inbox watching conditions set, we need to check it explicitly
        private void adxOutlookAppEvents1_ExplorerActivate(object sender, object explorer)
        {
            if (firstTime)
            {
                firstTime = false;
                Explorer oExplorer = null;
                try { oExplorer = explorer as Explorer; }
                catch {}
                if (oExplorer != null) {
                    MAPIFolder oFolder = null;
                    try { oFolder = oExplorer.CurrentFolder; }
                    catch {}
                    if (oFolder != null) {
                        string sFolderEntryID = null;
                        try { sFolderEntryID = oFolder.EntryID; }
                        catch {}
                        // EntryIDs are compared ignoring case; oInboxItemsFolder must already be
                        // set by startup.
                        if (!String.IsNullOrEmpty(sFolderEntryID) && String.Compare(sFolderEntryID, oInboxItemsFolder.EntryID, true)==0) {
                            //do changes with the View
                            ModifyView();

                        }
                    }
                }
            }
        }

        //start watching the Inbox for incoming mail and remember its current view
        private void AddinModule_AddinStartupComplete(object sender, EventArgs e)
        {
            // Each step is guarded, so a failure leaves the later fields null and the Inbox
            // unwatched; shutdown and NAR tolerate those nulls.
            try { oNS = OutlookApp.GetNamespace("MAPI"); }
            catch { }
            if (oNS != null) {
                try { oInboxItemsFolder = oNS.GetDefaultFolder(OlDefaultFolders.olFolderInbox); }
                catch { }
                if (oInboxItemsFolder != null) {
                    try { oInboxItems = oInboxItemsFolder.Items; }
                    catch { }
                    if (oInboxItems != null)
                        oInboxItems.ItemAdd += new ItemsEvents_ItemAddEventHandler(oInboxItems_ItemAdd);
                    try {
                        // Encoded the same way as in ModifyView so the names are compared as hex
                        // strings.
                        byte[] bytes = System.Text.Encoding.Unicode.GetBytes(oInboxItemsFolder.CurrentView.Name);
                        sInitialCurrentViewName = BitConverter.ToString(bytes).Replace("-", "") + "0000";
                    }
                    catch { }
                }
            }
        }

        //stop watching the Inbox and release it
        private void AddinModule_AddinBeginShutdown(object sender, EventArgs e)
        {
            if (oInboxItems != null) {
                // Unhooked before the collection is released so the handler is detached from a
                // live object.
                try { oInboxItems.ItemAdd -= new ItemsEvents_ItemAddEventHandler(oInboxItems_ItemAdd); }
                catch { }
            }
            // Released from the innermost object outward, items, folder, then namespace, with each
            // field nulled after.
            NAR(oInboxItems);
            oInboxItems = null;
            NAR(oInboxItemsFolder);
            oInboxItemsFolder = null;
            NAR(oNS);
            oNS = null;
        }

        //this is simple waiting with DoEvents
        public void wait(int milliseconds)
        {
            var timer1 = new System.Windows.Forms.Timer();
            // Zero or negative input returns at once without starting the timer.
            if (milliseconds == 0 || milliseconds < 0) return;
            timer1.Interval = milliseconds;
            timer1.Enabled = true;
            timer1.Start();
            // The tick handler clears Enabled to end the loop; a Windows Forms timer only ticks
            // through the message loop, so DoEvents must pump messages here, which can also run
            // other Outlook event handlers during the wait.
            timer1.Tick += (s, e) => { timer1.Enabled = false; timer1.Stop(); };
            while (timer1.Enabled)
            {
                System.Windows.Forms.Application.DoEvents();
            }
        }
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				// Disposing the container also disposes adxOutlookAppEvents1, which was created
				// inside it.
				if (components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose(disposing);
		}

		#region Add-in Express automatic code

		// Required by Add-in Express - do not modify
		// the methods within this region

		private void InitializeComponent()
		{
            this.components = new System.ComponentModel.Container();

            // 
            // adxOutlookAppEvents1
            // 
            this.adxOutlookAppEvents1 = new AddinExpress.MSO.ADXOutlookAppEvents(this.components);
            this.adxOutlookAppEvents1.ExplorerActivate += new AddinExpress.MSO.ADXOlExplorer_EventHandler(this.adxOutlookAppEvents1_ExplorerActivate);
            // 
            // AddinModule
            // 
            this.AddinName = "ShowAlias";
            this.SupportedApps = AddinExpress.MSO.ADXOfficeHostApp.ohaOutlook;
            this.AddinStartupComplete += new AddinExpress.MSO.ADXEvents_EventHandler(this.AddinModule_AddinStartupComplete);
            this.AddinBeginShutdown += new AddinExpress.MSO.ADXEvents_EventHandler(this.AddinModule_AddinBeginShutdown);

		}
		#endregion
	}
}
