// Stand-in for Outlook's object model (Microsoft.Office.Interop.Outlook), which
// only a running Outlook provides. It holds folders and mail in memory, loaded
// from a JSON mailbox file (see README); SaveAs and SaveAsFile write real files.
// GetTable and Items.Restrict are not implemented: they throw
// NotSupportedException, and the add-in falls back to its own date check.
// Only the members the add-in calls, plus what stubs/OutlookHost needs to play
// the user (Selection, the open inspector, raising NewMailEx / ItemSend).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace Microsoft.Office.Interop.Outlook
{
    public enum OlItemType { olMailItem = 0 }

    public enum OlTableContents { olUserItems = 0 }

    public enum OlSaveAsType { olMSG = 3 }

    public enum OlMailRecipientType { olOriginator = 0, olTo = 1, olCC = 2, olBCC = 3 }

    public enum OlImportance { olImportanceLow = 0, olImportanceNormal = 1, olImportanceHigh = 2 }

    public delegate void ApplicationEvents_11_NewMailExEventHandler(string EntryIDCollection);

    public delegate void ApplicationEvents_11_ItemSendEventHandler(object Item, ref bool Cancel);

    public sealed class Application
    {
        private readonly Explorer explorer = new Explorer();
        private readonly Inspector inspector = new Inspector();

        /// <summary>Loads a mailbox: {"folders":[{"name","storeId","folders":[…],"items":[mail…]}]}.</summary>
        public Application(string mailboxJsonPath)
        {
            using (JsonDocument doc = JsonDocument.Parse(File.ReadAllText(mailboxJsonPath, Encoding.UTF8)))
            {
                Session = new NameSpace(doc.RootElement.GetProperty("folders").EnumerateArray().Select(f => new MAPIFolder(f, null)).ToList());
            }
        }

        public event ApplicationEvents_11_NewMailExEventHandler NewMailEx;

        public event ApplicationEvents_11_ItemSendEventHandler ItemSend;

        public NameSpace Session { get; }

        public Explorer ActiveExplorer() => explorer;

        public Inspector ActiveInspector() => inspector.CurrentItem == null ? null : inspector;

        /// <summary>The user selects these items in the explorer (host side).</summary>
        public void Select(params string[] entryIds) => explorer.Selection = new Selection(entryIds.Select(id => Session.GetItemFromID(id)).ToList());

        /// <summary>The user opens this item in an inspector window; null closes it (host side).</summary>
        public void Open(string entryId) => inspector.CurrentItem = entryId == null ? null : Session.GetItemFromID(entryId);

        /// <summary>New mail has arrived: raises NewMailEx with the comma-separated entry ids (host side).</summary>
        public void RaiseNewMailEx(params string[] entryIds) => NewMailEx?.Invoke(string.Join(",", entryIds));

        /// <summary>The user sends this item: raises ItemSend and answers whether it was cancelled (host side).</summary>
        public bool RaiseItemSend(string entryId)
        {
            bool cancel = false;
            ItemSend?.Invoke(Session.GetItemFromID(entryId), ref cancel);
            return cancel;
        }
    }

    public sealed class NameSpace
    {
        internal NameSpace(List<MAPIFolder> folders)
        {
            Folders = new Folders(folders);
        }

        public Folders Folders { get; }

        public object GetItemFromID(string EntryIDItem, object EntryIDStore = null)
        {
            MailItem item = Folders.AllItems().FirstOrDefault(m => m.EntryID == EntryIDItem
                && (EntryIDStore == null || ((MAPIFolder)m.Parent).StoreID == (string)EntryIDStore));
            // An entry id that matches no item throws ArgumentException in this stub, whereas
            // Outlook throws a COMException, so a catch written for one of these exception types
            // does not catch the other.
            return item ?? throw new ArgumentException("The item could not be found: " + EntryIDItem);
        }
    }

    public sealed class Folders : IEnumerable
    {
        private readonly List<MAPIFolder> folders;

        internal Folders(List<MAPIFolder> folders)
        {
            this.folders = folders;
        }

        public IEnumerator GetEnumerator() => folders.GetEnumerator();

        internal IEnumerable<MailItem> AllItems() => folders.SelectMany(f => f.AllItems());
    }

    public sealed class MAPIFolder
    {
        internal MAPIFolder(JsonElement json, MAPIFolder parent)
        {
            Name = json.GetProperty("name").GetString();
            StoreID = json.TryGetProperty("storeId", out JsonElement store) ? store.GetString() : parent?.StoreID ?? "store-1";
            Folders = new Folders(Array(json, "folders").Select(f => new MAPIFolder(f, this)).ToList());
            Items = new Items(Array(json, "items").Select(m => new MailItem(m, this)).ToList());
        }

        public string Name { get; }

        public string StoreID { get; }

        public OlItemType DefaultItemType => OlItemType.olMailItem;

        public Folders Folders { get; }

        public Items Items { get; }

        public Table GetTable(object Filter, object TableContents)
        {
            throw new NotSupportedException("The stand-in Outlook has no tables.");
        }

        internal IEnumerable<MailItem> AllItems() => Items.Cast<MailItem>().Concat(Folders.AllItems());

        internal static IEnumerable<JsonElement> Array(JsonElement json, string name)
        {
            return json.TryGetProperty(name, out JsonElement list) ? list.EnumerateArray() : Enumerable.Empty<JsonElement>();
        }
    }

    public sealed class Items : IEnumerable
    {
        private readonly List<MailItem> items;

        internal Items(List<MailItem> items)
        {
            this.items = items;
        }

        public Items Restrict(string Filter)
        {
            throw new NotSupportedException("The stand-in Outlook does not evaluate filters.");
        }

        public IEnumerator GetEnumerator() => items.GetEnumerator();
    }

    public interface Table
    {
        bool EndOfTable { get; }

        Row GetNextRow();
    }

    public interface Row
    {
        object this[object Index] { get; }
    }

    public sealed class Explorer
    {
        public Selection Selection { get; internal set; } = new Selection(new List<object>());
    }

    public sealed class Inspector
    {
        public object CurrentItem { get; internal set; }
    }

    public sealed class Selection : IEnumerable
    {
        private readonly List<object> items;

        internal Selection(List<object> items)
        {
            this.items = items;
        }

        public int Count => items.Count;

        public object this[object Index] => items[(int)Index - 1];

        public IEnumerator GetEnumerator() => items.GetEnumerator();
    }

    public sealed class MailItem
    {
        private readonly JsonElement json;

        internal MailItem(JsonElement json, MAPIFolder parent)
        {
            this.json = json.Clone();
            Parent = parent;
            Recipients = Enumerable.Empty<Recipient>()
                .Concat(MAPIFolder.Array(json, "to").Select(r => new Recipient(r, OlMailRecipientType.olTo)))
                .Concat(MAPIFolder.Array(json, "cc").Select(r => new Recipient(r, OlMailRecipientType.olCC)))
                .ToList();
            Attachments = MAPIFolder.Array(json, "attachments").Select(a => new Attachment(a)).ToList();
            PropertyAccessor = new PropertyAccessor(Text("internetMessageId"));
        }

        public object Parent { get; }

        public string EntryID => Text("entryId");

        public string Subject => Text("subject");

        public string ConversationID => Text("conversationId");

        /// <summary>
        /// When the mailbox file gives no conversationTopic, the stub returns the whole Subject,
        /// prefixes included, whereas Outlook's topic is the subject without prefixes such as RE:
        /// or FW:.
        /// </summary>
        public string ConversationTopic => Text("conversationTopic") ?? Subject;

        public string Body => Text("body") ?? string.Empty;

        public string HTMLBody => Text("htmlBody");

        public string SenderName => Text("senderName");

        public string SenderEmailAddress => Text("senderEmail");

        public string Categories => Text("categories");

        public DateTime ReceivedTime => Date("receivedTime");

        public DateTime SentOn => Date("sentOn");

        public OlImportance Importance => Text("importance") == "high" ? OlImportance.olImportanceHigh
            : Text("importance") == "low" ? OlImportance.olImportanceLow
            : OlImportance.olImportanceNormal;

        public IEnumerable Recipients { get; }

        public IEnumerable Attachments { get; }

        public PropertyAccessor PropertyAccessor { get; }

        /// <summary>Writes the item's JSON where Outlook would write the .msg file.</summary>
        public void SaveAs(string Path, object Type)
        {
            File.WriteAllText(Path, json.GetRawText(), Encoding.UTF8);
        }

        private string Text(string name) => json.TryGetProperty(name, out JsonElement value) ? value.GetString() : null;

        // A date the mailbox file leaves out (an unsent item's SentOn) reads as DateTime.MinValue, as the add-in expects.
        private DateTime Date(string name) => Text(name) is string text ? DateTime.Parse(text, System.Globalization.CultureInfo.InvariantCulture) : DateTime.MinValue;
    }

    public sealed class PropertyAccessor
    {
        private const string InternetMessageIdTag = "http://schemas.microsoft.com/mapi/proptag/0x1035001F";

        private readonly string internetMessageId;

        internal PropertyAccessor(string internetMessageId)
        {
            this.internetMessageId = internetMessageId;
        }

        public object GetProperty(string SchemaName)
        {
            // Only the internet message id tag is served here; any other schema name throws even
            // where Outlook would return a value, and the exception is an ArgumentException, where
            // Outlook raises a COMException.
            if (SchemaName == InternetMessageIdTag && internetMessageId != null) return internetMessageId;
            throw new ArgumentException("The property is not set: " + SchemaName);
        }
    }

    public sealed class Recipient
    {
        internal Recipient(JsonElement json, OlMailRecipientType type)
        {
            Name = json.TryGetProperty("name", out JsonElement name) ? name.GetString() : null;
            Address = json.TryGetProperty("email", out JsonElement email) ? email.GetString() : null;
            Type = (int)type;
        }

        public int Type { get; }

        public string Name { get; }

        public string Address { get; }

        // Only Exchange recipients have an address entry with an Exchange user.
        public AddressEntry AddressEntry => null;
    }

    public sealed class AddressEntry
    {
        public ExchangeUser GetExchangeUser() => null;
    }

    public sealed class ExchangeUser
    {
        public string PrimarySmtpAddress => null;
    }

    public sealed class Attachment
    {
        private readonly byte[] content;

        internal Attachment(JsonElement json)
        {
            FileName = json.GetProperty("fileName").GetString();
            content = json.TryGetProperty("base64", out JsonElement base64)
                ? Convert.FromBase64String(base64.GetString())
                : Encoding.UTF8.GetBytes(json.TryGetProperty("text", out JsonElement text) ? text.GetString() : string.Empty);
        }

        public string FileName { get; }

        public int Size => content.Length;

        public void SaveAsFile(string Path)
        {
            File.WriteAllBytes(Path, content);
        }
    }
}
