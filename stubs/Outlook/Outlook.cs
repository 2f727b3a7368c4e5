// Stand-in for Microsoft Outlook and its object model (Microsoft.Office.Interop.Outlook): a plain
// in-memory mailbox with the members that ShowAlias calls and the few that a host needs to feed it.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Outlook
{
    public enum OlDefaultFolders { olFolderInbox = 6 }
    public enum OlAccountType { olExchange = 0, olPop3 = 3 }
    public enum OlUserPropertyType { olText = 1 }
    public delegate void ItemsEvents_ItemAddEventHandler(object Item);

    public interface _Application
    {
        NameSpace GetNamespace(string Type);
        Explorer ActiveExplorer();
    }

    // starts as Outlook does: an Inbox with its usual table views, Compact current, and one explorer showing it
    public class Application : _Application
    {
        private readonly NameSpace oNS = new NameSpace();
        private readonly Explorer oExplorer = new Explorer();

        public Application()
        {
            MAPIFolder oInbox = oNS.GetDefaultFolder(OlDefaultFolders.olFolderInbox);
            foreach (string sName in new[] { "Compact", "Single", "Preview" })
                oInbox.Views.Add(new TableView(oInbox, sName, "From", "Subject", "Received"));
            oInbox.CurrentView = oInbox.Views[0];
            oExplorer.CurrentFolder = oInbox;
        }

        /// <summary>
        /// The Type argument is ignored in this stub and the same NameSpace always comes back;
        /// Outlook supports only "MAPI".
        /// </summary>
        public NameSpace GetNamespace(string Type) { return oNS; }
        public Explorer ActiveExplorer() { return oExplorer; }
    }

    public class NameSpace
    {
        private readonly MAPIFolder oInbox = new MAPIFolder();

        public MAPIFolder GetDefaultFolder(OlDefaultFolders FolderType)
        {
            // Only the Inbox exists here, and any other folder type throws; Outlook returns the
            // other default folders too.
            if (FolderType != OlDefaultFolders.olFolderInbox)
                throw new COMException("No such default folder here: " + FolderType);
            return oInbox;
        }
    }

    public class MAPIFolder
    {
        public string EntryID { get; } = Guid.NewGuid().ToString("N").ToUpper();
        public Items Items { get; } = new Items();
        public Views Views { get; } = new Views();
        public View CurrentView { get; set; }
    }

    public class Items : List<object>
    {
        public event ItemsEvents_ItemAddEventHandler ItemAdd;

        // a new item arrives in the folder
        public new void Add(object Item)
        {
            // Unlike Outlook, whose Items.Add creates a new item of a given type, this stub takes
            // an existing object, appends it and raises ItemAdd at once.
            base.Add(Item);
            ItemAdd?.Invoke(Item);
        }
    }

    public class Explorer
    {
        public MAPIFolder CurrentFolder { get; set; }
        public event EventHandler Activated;
        public void Activate() { Activated?.Invoke(this, EventArgs.Empty); }
    }

    public class MailItem
    {
        public string Categories { get; set; }
        public bool Sent { get; set; }
        public Account SendUsingAccount { get; set; }
        public UserProperties UserProperties { get; } = new UserProperties();
        public PropertyAccessor PropertyAccessor { get; } = new PropertyAccessor();
        public void Save() { } // the item lives in memory: nothing to write
    }

    public class UserProperties
    {
        private readonly Dictionary<string, UserProperty> dProperties = new Dictionary<string, UserProperty>(StringComparer.OrdinalIgnoreCase);

        public UserProperty Add(string Name, OlUserPropertyType Type, bool AddToFolderFields)
        {
            // Type and AddToFolderFields are ignored here, and an existing name is silently
            // replaced; in Outlook AddToFolderFields also adds the property to the folder's
            // fields.
            return dProperties[Name] = new UserProperty();
        }

        public UserProperty Find(string Name)
        {
            UserProperty oProperty;
            return dProperties.TryGetValue(Name, out oProperty) ? oProperty : null;
        }
    }

    public class UserProperty
    {
        public object Value { get; set; }
    }

    public class PropertyAccessor
    {
        private readonly Dictionary<string, object> dValues = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public void SetProperty(string SchemaName, object Value) { dValues[SchemaName] = Value; }

        public object GetProperty(string SchemaName)
        {
            object oValue;
            if (!dValues.TryGetValue(SchemaName, out oValue))
                throw new COMException("The property \"" + SchemaName + "\" is unknown or cannot be found.");
            return oValue;
        }

        public string BinaryToString(byte[] Value) { return BitConverter.ToString(Value).Replace("-", ""); }
    }

    public class Account
    {
        public OlAccountType AccountType { get; set; }
        public Recipient CurrentUser { get; } = new Recipient();
    }

    public class Recipient
    {
        public AddressEntry AddressEntry { get; } = new AddressEntry();
    }

    public class AddressEntry
    {
        public PropertyAccessor PropertyAccessor { get; } = new PropertyAccessor();
    }

    public class Views : List<View> { }

    public class View
    {
        private readonly MAPIFolder oFolder;

        public View(MAPIFolder oFolder, string sName) { this.oFolder = oFolder; Name = sName; }
        public string Name { get; }
        public void Apply() { oFolder.CurrentView = this; }
        public void Save() { } // the view lives in memory: its changes stand at once
    }

    public class TableView : View
    {
        public TableView(MAPIFolder oFolder, string sName, params string[] arrColumns) : base(oFolder, sName)
        {
            foreach (string sColumn in arrColumns)
                ViewFields.Add(sColumn);
        }

        public ViewFields ViewFields { get; } = new ViewFields();
    }

    public class ViewFields : List<ViewField>
    {
        public ViewField this[string PropertyName]
        {
            get { return Find(f => f.ColumnFormat.Label == PropertyName) ?? throw new COMException("No column " + PropertyName + " in this view."); }
        }

        public ViewField Add(string PropertyName)
        {
            ViewField oField = new ViewField();
            oField.ColumnFormat.Label = PropertyName;
            Add(oField);
            return oField;
        }
    }

    public class ViewField
    {
        public ColumnFormat ColumnFormat { get; } = new ColumnFormat();
    }

    public class ColumnFormat
    {
        public string Label { get; set; }
        public int Width { get; set; } = 20;
    }
}
