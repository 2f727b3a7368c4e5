// Stand-in for Add-in Express (AddinExpress.MSO): the parts of its add-in module that ShowAlias uses,
// the calls Office makes on a COM add-in, and the registration that Outlook reads.
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Office.Interop.Outlook;
using Microsoft.Win32;

namespace AddinExpress.MSO
{
    public enum ADXOfficeHostApp { ohaOutlook = 1 }
    public delegate void ADXEvents_EventHandler(object sender, EventArgs e);
    public delegate void ADXOlExplorer_EventHandler(object sender, object explorer);

    public class ADXAddinModule : Component
    {
        public ADXAddinModule() { CurrentInstance = this; }

        // the module last created
        public static ADXAddinModule CurrentInstance { get; private set; }
        public object HostApplication { get; private set; }
        public string AddinName { get; set; }
        public ADXOfficeHostApp SupportedApps { get; set; }
        public event ADXEvents_EventHandler AddinStartupComplete;
        public event ADXEvents_EventHandler AddinBeginShutdown;

        public virtual IContainer GetContainer() { return null; }
        public virtual void UninstallControls() { }

        // Office loads the add-in: hook its Outlook events to the explorer
        public void OnConnection(object application)
        {
            HostApplication = application;
            Explorer oExplorer = ((_Application)application).ActiveExplorer();
            foreach (IComponent oComponent in GetContainer().Components)
            {
                ADXOutlookAppEvents oEvents = oComponent as ADXOutlookAppEvents;
                if (oEvents != null)
                    oExplorer.Activated += (sender, e) => oEvents.OnExplorerActivate(sender);
            }
        }

        public void OnStartupComplete() { AddinStartupComplete?.Invoke(this, EventArgs.Empty); }
        public void OnBeginShutdown() { AddinBeginShutdown?.Invoke(this, EventArgs.Empty); }

        public static void ADXRegister(Type t)
        {
            using (ADXAddinModule oModule = (ADXAddinModule)Activator.CreateInstance(t))
            using (RegistryKey oKey = Registry.CurrentUser.CreateSubKey(AddinKey(t, oModule.SupportedApps)))
            {
                oKey.SetValue("FriendlyName", oModule.AddinName);
                oKey.SetValue("LoadBehavior", 3, RegistryValueKind.DWord);
            }
        }

        public static void ADXUnregister(Type t)
        {
            using (ADXAddinModule oModule = (ADXAddinModule)Activator.CreateInstance(t))
                Registry.CurrentUser.DeleteSubKeyTree(AddinKey(t, oModule.SupportedApps), false);
        }

        // where the Office host (ohaOutlook: Outlook) looks for the add-ins it loads
        private static string AddinKey(Type t, ADXOfficeHostApp host)
        {
            return @"Software\Microsoft\Office\" + host.ToString().Substring(3) + @"\Addins\" + Marshal.GenerateProgIdForType(t);
        }
    }

    public class ADXOutlookAppEvents : Component
    {
        public ADXOutlookAppEvents(IContainer container) { container.Add(this); }

        public event ADXOlExplorer_EventHandler ExplorerActivate;

        internal void OnExplorerActivate(object explorer) { ExplorerActivate?.Invoke(this, explorer); }
    }
}
