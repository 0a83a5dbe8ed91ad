// Stands in for the item, folder and attachment classes of the Exchange Web Services Managed API:
// property bags filled by ExchangeService; saving, sending or loading goes through the service.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Microsoft.Exchange.WebServices.Data
{
	public abstract class ServiceId
	{
		protected ServiceId(string uniqueId) { UniqueId = uniqueId; }
		public string UniqueId { get; private set; }
		public override string ToString() { return UniqueId; }
	}

	public class ItemId : ServiceId
	{
		public ItemId(string uniqueId) : base(uniqueId) { }
		public static implicit operator ItemId(string uniqueId) { return new ItemId(uniqueId); }
	}

	public class FolderId : ServiceId
	{
		public FolderId(string uniqueId) : base(uniqueId) { }
		public FolderId(WellKnownFolderName folderName) : base(null) { FolderName = folderName; }
		public WellKnownFolderName? FolderName { get; private set; }
		public static implicit operator FolderId(WellKnownFolderName folderName) { return new FolderId(folderName); }
	}

	/// <summary>Values of the loaded properties of an item or folder.</summary>
	public abstract class ServiceObject
	{
		protected readonly Dictionary<PropertyDefinitionBase, object> m_values = new Dictionary<PropertyDefinitionBase, object>();

		protected ServiceObject(ExchangeService service) { Service = service; }

		public ExchangeService Service { get; private set; }

		public bool TryGetProperty<T>(PropertyDefinitionBase property, out T value)
		{
			object v;
			if (m_values.TryGetValue(property, out v) && v is T)
			{
				value = (T)v;
				return true;
			}
			value = default(T);
			return false;
		}

		/// <summary>
		/// A property that was never set gives default(T) here: null, false or DateTime.MinValue. A
		/// stored value of another type gives the same result. The library's property getters throw
		/// ServiceObjectPropertyException when a property was not loaded or assigned.
		/// </summary>
		protected T Get<T>(PropertyDefinitionBase property)
		{
			T v;
			TryGetProperty(property, out v);
			return v;
		}

		protected void Set(PropertyDefinitionBase property, object value) { m_values[property] = value; }

		/// <summary>Sets a loaded property value (used by the service when reading a reply).</summary>
		public void SetLoadedValue(PropertyDefinitionBase property, object value) { m_values[property] = value; }
	}

	public class Item : ServiceObject
	{
		public Item(ExchangeService service) : base(service) { Attachments = new AttachmentCollection(); }

		public ItemId Id { get; set; }
		public string Subject { get { return Get<string>(ItemSchema.Subject); } set { Set(ItemSchema.Subject, value); } }
		public MessageBody Body { get { return Get<MessageBody>(ItemSchema.Body); } set { Set(ItemSchema.Body, value); } }
		public MessageBody TextBody { get { return Get<MessageBody>(ItemSchema.TextBody); } }
		public DateTime DateTimeCreated { get { return Get<DateTime>(ItemSchema.DateTimeCreated); } }
		public bool IsFromMe { get { return Get<bool>(ItemSchema.IsFromMe); } }
		public AttachmentCollection Attachments { get; private set; }
		public MimeContentUTF8 MimeContentUTF8 { get; set; }

		/// <summary>
		/// These calls, like Bind, SendAndSaveCopy and ResponseMessage.Save, go to internal
		/// ExchangeService methods that throw ServiceRequestException in this stub. The library
		/// performs the matching server request instead.
		/// </summary>
		public void Load(PropertySet properties) { Service.Load(this, properties); }
		public void Update(ConflictResolutionMode mode) { Service.Update(this, mode); }
		public void Delete(DeleteMode mode) { Service.Delete(this, mode); }
		public void Move(FolderId destination) { Service.Move(this, destination); }
		public void Save() { Service.Save(this); }
	}

	public class EmailMessage : Item
	{
		public EmailMessage(ExchangeService service) : base(service)
		{
			ToRecipients = new EmailAddressCollection();
			CcRecipients = new EmailAddressCollection();
			BccRecipients = new EmailAddressCollection();
		}

		public static EmailMessage Bind(ExchangeService service, ItemId id, PropertySet properties = null)
		{
			return (EmailMessage)service.BindItem(id, properties);
		}

		public EmailAddress From { get { return Get<EmailAddress>(EmailMessageSchema.From); } }
		public EmailAddressCollection ToRecipients { get; private set; }
		public EmailAddressCollection CcRecipients { get; private set; }
		public EmailAddressCollection BccRecipients { get; private set; }
		public string InternetMessageId { get { return Get<string>(EmailMessageSchema.InternetMessageId); } }
		public string References { get { return Get<string>(EmailMessageSchema.References); } }
		public bool IsRead { get { return Get<bool>(EmailMessageSchema.IsRead); } set { Set(EmailMessageSchema.IsRead, value); } }

		public ResponseMessage CreateReply(bool replyAll) { return new ResponseMessage(this, replyAll ? "ReplyAllToItem" : "ReplyToItem"); }
		public ResponseMessage CreateForward() { return new ResponseMessage(this, "ForwardItem"); }
		public void SendAndSaveCopy() { Service.SendAndSaveCopy(this); }
	}

	public class MeetingRequest : EmailMessage
	{
		public MeetingRequest(ExchangeService service) : base(service) { }
		public string ICalUid { get { return Get<string>(MeetingMessageSchema.ICalUid); } }
	}

	public class MeetingResponse : EmailMessage
	{
		public MeetingResponse(ExchangeService service) : base(service) { }
	}

	public class Task : Item
	{
		public Task(ExchangeService service) : base(service) { }
	}

	public class Contact : Item
	{
		public Contact(ExchangeService service) : base(service)
		{
			EmailAddresses = new EmailAddressDictionary();
			PhoneNumbers = new PhoneNumberDictionary();
			PhysicalAddresses = new PhysicalAddressDictionary();
		}

		public string DisplayName { get { return Get<string>(ContactSchema.DisplayName); } }
		public string GivenName { get { return Get<string>(ContactSchema.GivenName); } }
		public string Surname { get { return Get<string>(ContactSchema.Surname); } }
		public string JobTitle { get { return Get<string>(ContactSchema.JobTitle); } }
		public string CompanyName { get { return Get<string>(ContactSchema.CompanyName); } }
		public EmailAddressDictionary EmailAddresses { get; private set; }
		public PhoneNumberDictionary PhoneNumbers { get; private set; }
		public PhysicalAddressDictionary PhysicalAddresses { get; private set; }
	}

	/// <summary>A reply or forward being prepared; Save stores it as a draft.</summary>
	public class ResponseMessage
	{
		internal ResponseMessage(EmailMessage reference, string kind)
		{
			ReferenceItem = reference;
			Kind = kind;
		}

		public EmailMessage ReferenceItem { get; private set; }
		public string Kind { get; private set; }
		public EmailMessage Save() { return ReferenceItem.Service.SaveResponse(this); }
	}

	public class Folder : ServiceObject
	{
		public Folder(ExchangeService service) : base(service) { }

		public static Folder Bind(ExchangeService service, FolderId id, PropertySet properties = null)
		{
			return service.BindFolder(id, properties);
		}

		public FolderId Id { get; set; }
		public string DisplayName { get { return Get<string>(FolderSchema.DisplayName); } set { Set(FolderSchema.DisplayName, value); } }
		public string FolderClass { get { return Get<string>(FolderSchema.FolderClass); } set { Set(FolderSchema.FolderClass, value); } }
		public FolderId ParentFolderId { get { return Get<FolderId>(FolderSchema.ParentFolderId); } }
		public WellKnownFolderName? WellKnownFolderName { get { return Get<WellKnownFolderName?>(FolderSchema.WellKnownFolderName); } }
	}

	public class MessageBody
	{
		public MessageBody(BodyType bodyType, string text)
		{
			BodyType = bodyType;
			Text = text;
		}

		public BodyType BodyType { get; set; }
		public string Text { get; set; }
		public override string ToString() { return Text; }
	}

	public class MimeContentUTF8
	{
		public MimeContentUTF8(byte[] content) { Content = content; }
		public byte[] Content { get; private set; }
	}

	public class EmailAddress
	{
		public EmailAddress(string address) { Address = address; }
		public EmailAddress(string name, string address) { Name = name; Address = address; }
		public string Name { get; set; }
		public string Address { get; set; }
		public override string ToString() { return Address; }
	}

	public class EmailAddressCollection : List<EmailAddress>
	{
		public void Add(string address) { Add(new EmailAddress(address)); }
		public void Add(string name, string address) { Add(new EmailAddress(name, address)); }
	}

	public class EmailAddressDictionary : Dictionary<EmailAddressKey, EmailAddress> { }
	public class PhoneNumberDictionary : Dictionary<PhoneNumberKey, string> { }
	public class PhysicalAddressDictionary : Dictionary<PhysicalAddressKey, PhysicalAddressEntry> { }

	public class PhysicalAddressEntry
	{
		public string Street { get; set; }
		public string City { get; set; }
		public string State { get; set; }
		public string PostalCode { get; set; }
		public string CountryOrRegion { get; set; }
	}

	public abstract class Attachment
	{
		public string Id { get; set; }
		public string Name { get; set; }
		public string ContentType { get; set; }
		public string ContentId { get; set; }
		public bool IsInline { get; set; }
		public int Size { get; set; }
	}

	public class FileAttachment : Attachment
	{
		public byte[] Content { get; set; }
	}

	public class ItemAttachment : Attachment
	{
		public Item Item { get; set; }
	}

	public class AttachmentCollection : List<Attachment>
	{
		/// <summary>
		/// The stub copies the stream into an array at once, reading from its current position to
		/// its end, and sets Size itself. In the library the stream is read only when the item is
		/// saved, and Size comes from the server.
		/// </summary>
		public FileAttachment AddFileAttachment(string name, Stream content)
		{
			var ms = new MemoryStream();
			content.CopyTo(ms);
			var a = new FileAttachment { Name = name, Content = ms.ToArray(), Size = (int)ms.Length };
			Add(a);
			return a;
		}

		public FileAttachment AddFileAttachment(string name, byte[] content)
		{
			var a = new FileAttachment { Name = name, Content = content, Size = content.Length };
			Add(a);
			return a;
		}
	}

	public class ItemChange
	{
		public ChangeType ChangeType { get; set; }
		public Item Item { get; set; }
		public ItemId ItemId { get; set; }
		public bool IsRead { get; set; }
	}

	public class FolderChange
	{
		public ChangeType ChangeType { get; set; }
		public Folder Folder { get; set; }
		public FolderId FolderId { get; set; }
	}

	public class ChangeCollection<T> : IEnumerable<T>
	{
		readonly List<T> m_items = new List<T>();

		public ChangeCollection(IEnumerable<T> items, string syncState, bool moreChangesAvailable)
		{
			m_items.AddRange(items);
			SyncState = syncState;
			MoreChangesAvailable = moreChangesAvailable;
		}

		public int Count { get { return m_items.Count; } }
		public string SyncState { get; private set; }
		public bool MoreChangesAvailable { get; private set; }
		public T this[int index] { get { return m_items[index]; } }
		public IEnumerator<T> GetEnumerator() { return m_items.GetEnumerator(); }
		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() { return GetEnumerator(); }
	}
}
