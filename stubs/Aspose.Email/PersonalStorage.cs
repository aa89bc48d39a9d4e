// Stand-in for Aspose.Email (paid, not served): a mail store kept as JSON (System.Text.Json), with entry ids taken from each item's place.
using System.Collections;
using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using Aspose.Email.Mapi;

namespace Aspose.Email.Storage.Pst
{
    /// <summary>
    /// Keeps the mail store as a JSON tree of folders and messages, unlike Aspose.Email, which
    /// reads and writes the binary PST format, so the two cannot open each other's files.
    /// FromStream parses the tree and Bind links every folder to the store and its parent. Adding a
    /// folder or message marks the store changed. Dispose then rewrites the whole stream, but only
    /// if it can seek and be written.
    /// </summary>
    public enum FileFormatVersion { Unicode }

    public class PersonalStorage : IDisposable
    {
        internal const string FolderPrefix = "01";
        internal const string MessagePrefix = "02";

        // Empty values (null, "", false, empty lists, DateTime.MinValue) are left out of the JSON.
        private static readonly JsonSerializerOptions _json = new()
        {
            IgnoreReadOnlyProperties = true,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            TypeInfoResolver = new DefaultJsonTypeInfoResolver
            {
                Modifiers =
                {
                    type =>
                    {
                        foreach (var p in type.Properties)
                            p.ShouldSerialize = (_, v) => v is not (null or "" or false or ICollection { Count: 0 } or DateTime { Ticks: 0 });
                    },
                },
            },
        };

        private readonly Stream _stream;

        private PersonalStorage(Stream stream, FolderInfo root, bool changed)
        {
            _stream = stream;
            Changed = changed;
            RootFolder = root;
            root.Bind(this, null);
        }

        public FolderInfo RootFolder { get; }

        internal bool Changed { get; set; }

        internal static byte[] Serialize<T>(T value) => JsonSerializer.SerializeToUtf8Bytes(value, _json);

        internal static T Deserialize<T>(byte[] json) => JsonSerializer.Deserialize<T>(json, _json);

        public static PersonalStorage FromStream(Stream stream) =>
            new(stream, JsonSerializer.Deserialize<FolderInfo>(stream, _json) ?? throw new InvalidDataException("Empty store"), false);

        /// <summary>
        /// The version argument is ignored and the store is always written as JSON, whereas
        /// Aspose.Email uses the version to choose the PST format it writes.
        /// </summary>
        public static PersonalStorage Create(Stream stream, FileFormatVersion version) => new(stream, new FolderInfo(), true);

        public FolderInfo GetFolderById(string entryId) => Resolve(entryId, FolderPrefix, 0);

        public MapiMessage ExtractMessage(string entryId)
        {
            var folder = Resolve(entryId, MessagePrefix, 1);
            var index = Index(entryId, entryId.Length - 4);
            return index < folder.Messages.Count ? folder.Messages[index].Clone() : throw Unknown(entryId);
        }

        public MapiMessage ExtractMessage(MessageInfo info) => ExtractMessage(info.EntryIdString);

        public MapiAttachmentCollection ExtractAttachments(string messageEntryId) => ExtractMessage(messageEntryId).Attachments;

        // An id is a prefix and one 4-digit hex index per level: the folder path, then (for a message) its index.
        private FolderInfo Resolve(string entryId, string prefix, int trailing)
        {
            if (entryId == null || !entryId.StartsWith(prefix) || (entryId.Length - prefix.Length) % 4 != 0
                || (entryId.Length - prefix.Length) / 4 < trailing)
                throw Unknown(entryId);
            var folder = RootFolder;
            for (var at = prefix.Length; at < entryId.Length - 4 * trailing; at += 4)
            {
                var index = Index(entryId, at);
                folder = index < folder.Folders.Count ? folder.Folders[index] : throw Unknown(entryId);
            }
            return folder;
        }

        private static int Index(string entryId, int at) =>
            int.TryParse(entryId.AsSpan(at, 4), NumberStyles.AllowHexSpecifier, null, out var i) ? i : throw Unknown(entryId);

        private static ArgumentException Unknown(string entryId) => new($"Unknown entry id: {entryId}", nameof(entryId));

        public void Dispose()
        {
            if (!Changed || !_stream.CanWrite || !_stream.CanSeek)
                return;
            _stream.Position = 0;
            _stream.SetLength(0);
            JsonSerializer.Serialize(_stream, RootFolder, _json);
            _stream.Flush();
            Changed = false;
        }
    }

    public class FolderInfo
    {
        private PersonalStorage _store;
        private FolderInfo _parent;

        [JsonConstructor]
        internal FolderInfo() { }

        [JsonInclude] public string DisplayName { get; internal set; } = "";
        [JsonInclude] public string ContainerClass { get; internal set; } = "";
        [JsonInclude] internal List<MapiMessage> Messages { get; set; } = new();
        [JsonInclude] internal List<FolderInfo> Folders { get; set; } = new();

        private string Path => _parent == null ? "" : _parent.Path + _parent.Folders.IndexOf(this).ToString("X4");

        public string EntryIdString => PersonalStorage.FolderPrefix + Path;
        public int ContentCount => Messages.Count;
        public bool HasSubFolders => Folders.Count > 0;

        internal void Bind(PersonalStorage store, FolderInfo parent)
        {
            _store = store;
            _parent = parent;
            foreach (var folder in Folders)
                folder.Bind(store, this);
        }

        public FolderInfoCollection GetSubFolders() => [.. Folders];

        public IEnumerable<FolderInfo> EnumerateFolders() => GetSubFolders();

        public IEnumerable<MessageInfo> EnumerateMessages() => GetContents(0, Messages.Count);

        public IEnumerable<MapiMessage> EnumerateMapiMessages() => Messages.Select(m => m.Clone());

        public MessageInfoCollection GetContents(int startIndex, int count)
        {
            var contents = new MessageInfoCollection();
            var path = PersonalStorage.MessagePrefix + Path;
            for (var i = Math.Max(startIndex, 0); i < Math.Min(Messages.Count, (long)startIndex + count); i++)
                contents.Add(new MessageInfo(path + i.ToString("X4"), Messages[i].Subject));
            return contents;
        }

        public FolderInfo AddSubFolder(string name) => AddSubFolder(name, "IPF.Note");

        public FolderInfo AddSubFolder(string name, string containerClass)
        {
            var folder = new FolderInfo { DisplayName = name, ContainerClass = containerClass ?? "" };
            Folders.Add(folder);
            folder.Bind(_store, this);
            _store.Changed = true;
            return folder;
        }

        public string AddMessage(MapiMessage message)
        {
            Messages.Add(message.Clone());
            _store.Changed = true;
            return PersonalStorage.MessagePrefix + Path + (Messages.Count - 1).ToString("X4");
        }
    }

    public class FolderInfoCollection : List<FolderInfo> { }

    public class MessageInfoCollection : List<MessageInfo> { }

    public class MessageInfo
    {
        internal MessageInfo(string entryId, string subject)
        {
            EntryIdString = entryId;
            Subject = subject;
        }

        public string EntryIdString { get; }
        public string Subject { get; }
    }
}
