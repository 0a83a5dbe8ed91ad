/*
 * Shows a contact record parsed from a vCard or address book (an AddressBookRecord) in a dialog: a
 * detail view of its fields and a list of possible matching CRM records. Setting Record after the
 * views exist triggers Load, which fills the detail view, queries each contact entity for email or
 * phone matches and subscribes to entity changes. A background lookup may replace the shown record
 * with one built from a matching stored contact. When ContactResolved is set, clicking a match's
 * first cell closes the form, and OnFormClosed passes the chosen match to that callback. Choosing
 * a "new" row opens a create dialog, and InitializeEntityFromOptions later copies the record into
 * the new entity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Renvaren.UI;
using MobileCrm.Data;
using MobileCrm.Data.FetchXml;
using MobileCrm.UI.Controllers;
using MobileCrm.UI.Hub;

namespace MobileCrm.UI.AddressBook
{
	public class ExternalContactForm : FormController
	{
		string m_originalCaption;
		int m_resolvedItem;
		const string ImportExternalContactOption = "ImportExternalContact";
		const string ContactTemplate =
			"T;;320;58;320;48\r\n" +
			"I;Controls.CheckMark.png;1;ImageCellStyle;282;3;28;52;9\r\n" +
			"I;Icon;0;ImageCellStyle;8;3;60;52;5\r\n" +
			"S;PrimaryName;0;primary;70;4;200;29;13\r\n" +
			"S;PhoneNumber;0;gray;70;33;60;14;5\r\n" +
			"S;Email;0;r_gray;130;33;140;14;13\r\n" +
			"T;;320;58;320;48\r\n" +
			"I;Controls.PlusMark.png;1;ImageCellStyle;282;3;28;52;9\r\n" +
			"I;Icon;0;ImageCellStyle;8;3;60;52;5\r\n" +
			"S;PrimaryName;0;c_primary;70;2;200;54;5\r\n";
		IDetailView m_detailView;
		IFilterListView m_listView;
		AddressBookRecord m_record;

		/// <summary>
		/// Returns false when the attachment's blob is missing or its text does not parse.
		/// Otherwise it reuses the form passed by reference or creates one, and clears PrimaryEmail
		/// and ContactResolved so a reused form keeps no earlier callback. Setting Record before
		/// BringToFront lets Initialize read the record's type.
		/// </summary>
		public static bool TryShowVCardDialog(ref ExternalContactForm form, DynamicEntity attachment)
		{
			var config = Configuration.Instance;
			if (BlobStore.Exists(config, attachment.EntityName, attachment.Id))
			{
				string vcard;
				using (var stream = BlobStore.OpenRead(config, attachment.EntityName, attachment.Id))
				using (var reader = new StreamReader(stream))
				{
					vcard = reader.ReadToEnd();
				}

				var record = ContactHelper.ParseText(vcard);
				if (record != null)
				{
					if (form == null)
						form = new ExternalContactForm();
					form.Caption = attachment.TryGetValue<string>("filename");
					form.PrimaryEmail = null;
					form.ContactResolved = null;
					form.Record = record;
					form.BringToFront();
					return true;
				}
			}
			return false;
		}

		public ExternalContactForm()
		{
			// Keeps the instance alive after closing so TryShowVCardDialog can show it again with
			// a new record.
			DisposeOnClose = false;
		}

		public Relationship Relationship { get; set; }

		public Action<object, IReference> ContactResolved { get; set; }

		public string Caption { get; set; }

		/// <summary>
		/// Clear runs only when a previous record exists, and Load runs only once Initialize has
		/// created the detail view. Before that, Initialize itself loads the record, so Record must
		/// be set first.
		/// </summary>
		public AddressBookRecord Record
		{
			get
			{
				return m_record;
			}
			set
			{
				if (m_record != value)
				{
					if (m_record != null)
						Clear();
					m_record = value;
					if ((m_record != null) && (m_detailView != null))
						Load();
				}
			}
		}

		public string PrimaryEmail { get; set; }

		public string Subject { get; set; }

		protected override void Initialize()
		{
			var caption = Caption;
			if (string.IsNullOrEmpty(caption))
				caption = Localization.Get("extcontact.External");
			Form.Caption = caption;
			Form.PlacementPolicy = FormPlacementPolicy.ImmersiveDialog;

			var itemStyle = ControllerFactory.Instance.DefaultDetailItemStyle;
			var mainView = Form.AddView<IFlexiGridView>(null, null);
			mainView.BackgroundColor = (int)Platform.Instance.AppStyle.FormBackground;

			m_detailView = (IDetailView)Form.CreateView(typeof(IDetailView), "General", "General");
			m_detailView.TextButtonClick += m_detailView_TextButtonClick;

			mainView.IsFlexible = true;
			mainView.ViewMargin = 0;
			mainView.InsertAt(0, m_detailView, 0, false, GridUnit.Logical(1));

			m_listView = (IFilterListView)Form.CreateView(typeof(IFilterListView), "Contacts", "Possible Matches");
			mainView.InsertAt(1, m_listView, 0, false, GridUnit.Logical(6));
			InitializeListView();

			// Only properties that exist on the record's runtime type get a text item. Each is
			// bound through DataMember, which LoadDetailView later uses to hide empty ones.
			string[] textFields = { "LastName", "FirstName", "NickName", "JobTitle", "Organization" };
			Type type = m_record.GetType();
			foreach (var field in textFields)
			{
				if (type.GetProperty(field) != null)
				{
					var lowered = field.ToLowerInvariant();
					var fieldLabel = Localization.GetTextOrDefault("extcontact." + lowered, null);
					if (string.IsNullOrEmpty(fieldLabel))
						fieldLabel = Localization.GetTextOrDefault("lead." + lowered, field);
					var item = (IDetailItemTextBox)m_detailView.AddItem(typeof(string), field, fieldLabel, true, null, itemStyle, false);
					item.DataMember = field;
				}
			}
			// Everything added after this count is rebuilt on every LoadDetailView.
			m_staticItemsCount = m_detailView.Count;
			m_detailView.IsEnabled = false;

			base.Initialize();
		}

		void AddTextItem(string name, string value)
		{
			DetailViewItemStyle itemStyle = ControllerFactory.Instance.DefaultDetailItemStyle;
			var caption = Localization.Get("contact." + name.ToLowerInvariant(), name);
			m_detailView.AddItem(typeof(string), name, caption, true, value, itemStyle, false);
		}

		void m_detailView_TextButtonClick(object sender, DetailViewItemTextClickArgs e)
		{
			var item = (IDetailItemTextBox)e.Item;
			DetailViewController.OnTextButtonClick(Form, null, item.Kind, item.Value as string, e.LongPress);
		}

		protected override void Load()
		{
			// -1 means no match was picked by a checkmark click, so OnFormClosed falls back to the
			// first row.
			m_resolvedItem = -1;
			LoadDetailView();

			LoadListView();

			// Unsubscribing first keeps repeated loads from adding the handler twice.
			DynamicEntity.Modified -= DynamicEntity_Modified;
			DynamicEntity.Modified += DynamicEntity_Modified;

			LoadExternal();

			base.Load();
		}

		void LoadExternal()
		{
			var contactMeta = Metadata.TryGetEntity("renvaren_contact");
			if (!string.IsNullOrEmpty(m_record.RecordId) && (contactMeta != null))
			{
				// Takes the value of the first property whose key has bit 256 set. Records without
				// one skip the lookup.
				var email = m_record.PropertyList.Where(f => ((int)f.Key & 256) != 0)
					.Select(kv => kv.Value).FirstOrDefault();
				if (!string.IsNullOrEmpty(email))
				{
					Fetch fetch = new Fetch(contactMeta);
					fetch.Entity.AddAttributes();
					var filter = fetch.Entity.Filter;
					// An OR filter matches a stored contact when any email-like field equals the
					// value. A field counts as email-like when its format is Email or its name
					// contains "email".
					filter.Operator = "or";
					foreach (var field in contactMeta.Properties)
					{
						if ((field.Format == CrmDisplayFormat.Email) || (field.Name.IndexOf("email") >= 0))
							filter.Where(field.Name, email);
					}

					// Captures the record so a result that arrives after Record has changed, or
					// after the form was hidden, is ignored.
					var record = m_record;
					var repository = DynamicRepository.GetInstance(contactMeta);
					repository.LoadSingle(false, fetch, (e, ex) =>
					{
						if ((e != null) && (record == m_record) && (Form != null) && Form.Visible)
						{
							m_record = ContactHelper.InitializeExternalFromContact(e);
							LoadDetailView();
							// The caption is remembered once so later lookups replace the suffix
							// rather than stacking it.
							if (m_originalCaption == null)
								m_originalCaption = Form.Caption;

							string suffix;
							if (e.TryGetValue<int?>("renvaren_source") == 473220001)
							{
								suffix = "Ⓖ";
							}
							else
							{
								suffix = "Ⓔ";
							}
							Form.Caption = m_originalCaption + suffix;
						}			
					});
				}
			}
		}

		int m_staticItemsCount;

		void LoadDetailView()
		{
			// Removes the dynamic items from the end down to the static count, so index shifts
			// never affect items still to be removed.
			for (int i = m_detailView.Count - 1; i >= m_staticItemsCount; i--)
				m_detailView.RemoveItem(i);

			var type = m_record.GetType();
			for (int i = 0; i < m_staticItemsCount; i++)
			{
				var item = m_detailView[i];
				var member = item.DataMember;
				if (!string.IsNullOrEmpty(member))
				{
					var value = type.GetProperty(member).GetValue(m_record, null) as string;
					item.IsVisible = !string.IsNullOrEmpty(value);
				}
			}

			var itemStyle = ControllerFactory.Instance.DefaultDetailItemStyle;
			var props = m_record.PropertyList;
			for (int i = 0; i < props.Count; i++)
			{
				var prop = props[i];
				string value = prop.Value;
				if (!string.IsNullOrEmpty(value))
				{
					prop = props[i];
					var kind = prop.Key;
					var caption = kind.ToString();
					ItemTextBoxKind itemKind = default(ItemTextBoxKind);

					// Masking with 0xff00 keeps only the high byte as the category, so any Email
					// subtype becomes an Email item and Phone or PhysicalPhone subtypes become
					// Phone items.
					var category = (kind & (AddressBookRecordPropertyType)0xff00);
					if (category == AddressBookRecordPropertyType.Email)
						itemKind = ItemTextBoxKind.Email;
					else if ((category == AddressBookRecordPropertyType.PhysicalPhone) || (category == AddressBookRecordPropertyType.Phone))
						itemKind = ItemTextBoxKind.Phone;

					var currentItemStyle = itemStyle;
					if ((itemKind == ItemTextBoxKind.Email) && !string.IsNullOrEmpty(PrimaryEmail) && (string.Compare(PrimaryEmail, value, System.StringComparison.CurrentCultureIgnoreCase) == 0))
					{
						currentItemStyle = currentItemStyle.Clone();
						currentItemStyle.LabelFontWeight = FontWeight.Bold;
						caption = "*" + caption;
					}

					var item = (IDetailItemTextBox)m_detailView.AddItem(typeof(string), "prop" + i, caption, true, value, currentItemStyle, false);
					item.Kind = itemKind;
				}
			}

			var style = itemStyle.Clone();
			style.LabelAutoHeight = true;
			style.LabelPosition = LabelPosition.Above;
			style.LabelHorizontalAlignment = ContentAlignment.TopLeft;
			style.LabelFontWeight = FontWeight.Normal;
			string hint = Localization.Get("extcontact.ExternalHelpTitle");
			// The hint text differs depending on whether a resolve callback is set.
			if (ContactResolved != null)
				hint = Localization.Get("extcontact.ExternalHelpMessage");
			m_detailView.AddItem(typeof(IDetailItemSeparator), null, hint,
				false, null, style, false);

			m_detailView.DataSource = m_record;
			m_detailView.IsDirty = false;
		}

		void DynamicEntity_Modified(object sender, EntityModifiedEventArgs e)
		{
			if (ContactHelper.ContactEntities.Contains(e.EntityName))
			{
				m_listView.DataSource = null;
				LoadListView();
				if ((e.Entity != null) && (e.Operation == EntityOperation.Created))
				{
					var selectId = e.Entity.Id;
					// The selection is deferred until the reloaded list has items. Only the first
					// 100 rows are searched, stopping at the first non-item value.
					Form.InvokeOnUIThread(_ =>
					{
						if (m_listView.DataSource == null)
							return;
						for (int i = 0; i < 100; i++)
						{
							var curr = m_listView.GetItemValue(i) as ResolveContactListItem;
							if (curr == null)
								break;
							if (curr.Id == selectId)
							{
								m_listView.SelectedIndex = i;
								break;
							}
						}
					}, null, 1000);
				}
			}
		}

		void InitializeListView()
		{
			m_listView.IsFilterVisible = false;

			m_listView.GetEmptyListText = (o) => Localization.Get("ListMsg.NoItems");
			m_listView.RowClick += m_listView_RowClick;
			m_listView.CellClick += m_listView_CellClick;
			m_listView.TemplateSelector = m_listView_TemplateSelector;
			// Registers the "c_primary" style used by the template's second row group.
			ControllerFactory.Instance.AddDefaultListStyle("c_primary", unchecked((int)0xff000000), 0, 12, ContentAlignment.MiddleLeft, ContentAlignment.TopLeft);

			var rows = new List<ListTemplateManager.RowInfo>();
			using (StringReader reader = new StringReader(ContactTemplate))
				ListTemplateManager.Deserialize(rows, reader, false);

			// Without a resolve callback nothing can be picked by its first cell.
			if (ContactResolved == null)
				rows[0].CellTemplates.RemoveAt(0); // remove checkmark

			foreach (var row in rows)
				ListTemplateManager.SetTemplate(m_listView, ControllerFactory.Instance.ListStyles, row, null);
		}

		static int m_listView_TemplateSelector(object sender, object value, bool selected, IList<ListViewCell> cellStyles)
		{
			// Existing items use template positions 0/1 and new items 2/3, and selection adds one.
			// For example, a selected new item gives 3.
			int pos = ((ResolveContactListItem)value).IsNew ? 2 : 0;
			if (selected)
				pos++;
			return pos;
		}

		void m_listView_CellClick(object sender, CellClickEventArgs e)
		{
			var resolve = this.ContactResolved;
			int row = e.Row;
			// Only a click on cell 0 of an existing item counts as a resolve. The row selection is
			// cancelled, the row is remembered, and the close runs later on the UI thread so
			// OnFormClosed reports it.
			if ((row >= 0) && (e.Cell == 0) && (resolve != null))
			{
				var contact = m_listView.GetItemValue(row) as ResolveContactListItem;
				if ((contact != null) && !contact.IsNew)
				{
					e.CancelRowSelect = true;
					m_resolvedItem = row;
					Form.InvokeOnUIThread(_ =>
					{
						this.CloseForm();
					}, null);
				}
			}
		}

		void m_listView_RowClick(object sender, EventArgs e)
		{
			var row = m_listView.SelectedIndex;
			if (row >= 0)
			{
				var contact = m_listView.GetItemValue(row) as ResolveContactListItem;
				if (contact != null)
				{
					if (contact.IsNew)
					{
						var options = new Dictionary<string, object>();
						// The record travels in the options under ImportExternalContactOption.
						// InitializeEntityFromOptions reads it back when the new entity is
						// created.
						options[ImportExternalContactOption] = m_record;
						if (!string.IsNullOrEmpty(Subject))
							options["subject"] = Subject;
						Relationship relationship = null;
						if (Relationship != null)
						{
							var dyn = Relationship.Target as DynamicEntity;
							if (dyn != null)
							{
								// A new contact is linked to the target's regarding account
								// through parentcustomerid. Every other case falls back to a
								// "@virtual" relationship on the original target.
								if (contact.EntityName == "contact")
								{
									var refObj = dyn.TryGetValue<IReference>("regardingobjectid");
									if ((refObj != null) && (refObj.EntityName == "account"))
										relationship = new Relationship("parentcustomerid") { Target = refObj };
								}
							}
							if (relationship == null)
								relationship = new Relationship("@virtual") { Target = Relationship.Target };
						}

						FormManager.Instance.ShowNewDialog(contact.EntityName, relationship, options);
					}
					else
					{
						FormManager.Instance.TryShowDetailDialog(contact);
					}
				}
			}
		}

		public static void InitializeEntityFromOptions(DynamicEntity entity, Dictionary<string, object> options)
		{
			if (options != null)
			{
				object optionValue;
				if (options.TryGetValue(ImportExternalContactOption, out optionValue))
				{
					var record = optionValue as AddressBookRecord;
					if (record != null)
						ContactHelper.InitializeContactFromExternal(entity, record);
					// The subject is only applied when the import option is present.
					if (options.TryGetValue("subject", out optionValue))
						entity.TrySetValue("subject", optionValue);
				}
			}
		}

		void LoadListView()
		{
			string[] entities = ContactHelper.ContactEntities;
			var result = new List<IEnumerable<ResolveContactListItem>>();
			var newList = new List<ResolveContactListItem>();
			var labels = new Dictionary<string, string>();
			foreach (var entityName in entities)
			{
				var meta = Metadata.TryGetEntity(entityName);
				if (meta != null)
				{
					var fetch = new Fetch(meta);
					string labelField = meta.PrimaryFieldName;
					fetch.Entity.AddAttribute(meta.PrimaryKeyName);
					fetch.Entity.AddAttribute(labelField);
					if (meta["entityimage"] != null)
						fetch.Entity.AddAttribute("entityimage", true);
					labels[entityName] = labelField;

					var emailFields = ContactHelper.GetFields(meta, AddressBookRecordPropertyType.Email);
					var phoneFields = ContactHelper.GetFields(meta, AddressBookRecordPropertyType.PhysicalPhone);

					foreach (var p in emailFields)
						fetch.Entity.AddAttribute(p);
					foreach (var p in phoneFields)
						fetch.Entity.AddAttribute(p);

					// Each non-empty Email or Phone property of the record adds a "like" condition
					// on every matching field, all combined with OR.
					var filter = fetch.Entity.Filter.Or();
					foreach (var prop in m_record.PropertyList)
					{
						if (!string.IsNullOrEmpty(prop.Value))
						{
							List<string> rel = null;
							var type = (prop.Key & (AddressBookRecordPropertyType)0xff00);
							if (type == AddressBookRecordPropertyType.Email)
								rel = emailFields;
							else if (type == AddressBookRecordPropertyType.Phone)
								rel = phoneFields;

							if (rel != null)
							{
								foreach (var field in rel)
									filter.Where(field, "like", prop.Value);
							}
						}
					}

					var repository = new DynamicRepository(fetch, typeof(ResolveContactListItem), false);
					repository.EntityConstructor = (_r) => new ResolveContactListItem(_r.EntityName, emailFields, phoneFields, m_record);

					// An entity with no conditions is not queried, because an empty filter would
					// match every row.
					if ((filter.Conditions != null) && (filter.Conditions.Count > 0))
					{
						var seq = repository.LoadSequence<ResolveContactListItem>(Configuration.Instance.IsOnline);
						result.Add(seq);
					}

					// Adds a "new" placeholder for each creatable entity that has an editor.
					// systemuser and queue are left out even when creatable.
					if (Metadata.CanCreateEntity(entityName) && ControllerFactory.Instance.HasEditor(entityName) &&
						(entityName != "systemuser") && (entityName != "queue"))
					{
						var newContact = (ResolveContactListItem)repository.CreateNewInstance();
						newContact[labelField] = Localization.FormatParameters("Cmd.FmtNew", entityName);
						newList.Add(newContact);
					}
				}
			}
			var comparer = new MyComparer(labels, false);

			newList.Sort(comparer);
			result.Add(newList);

			// Merges the per-entity query results and the sorted placeholders in comparer order,
			// so placeholders come last.
			var joined = new Renvaren.Data.UnionEnumerable<ResolveContactListItem>(result, comparer);
			m_listView.DataSource = joined;
		}

		void Clear()
		{
			DynamicEntity.Modified -= DynamicEntity_Modified;
			m_listView.DataSource = null;
			m_detailView.DataSource = null;
			m_record = null;
		}

		protected override void OnFormClosed(object sender, EventArgs e)
		{
			var resolved = this.ContactResolved;
			if (resolved != null)
			{
				// With no checkmark click, row 0 is used. For example, closing with an existing
				// match first in the list still reports that match, while a "new" item at row 0
				// reports nothing.
				int row = m_resolvedItem < 0 ? 0 : m_resolvedItem;
				var contact = m_listView.GetItemValue(row) as ResolveContactListItem;
				if ((contact != null) && !contact.IsNew)
					resolved?.Invoke(this, contact);
			}
			// Clear also unsubscribes from entity changes and drops the record, so the next Record
			// assignment starts fresh.
			Clear();
			base.OnFormClosed(sender, e);
		}

		class MyComparer : HubComparer<ResolveContactListItem>
		{
			public MyComparer(Dictionary<string, string> sortProps, bool desc)
				: base(sortProps, desc)
			{
			}

			public override int Compare(ResolveContactListItem x, ResolveContactListItem y)
			{
				// "New" placeholders always sort after existing records. Two items of the same
				// kind fall through to the base label comparison.
				if (x.IsNew != y.IsNew)
				{
					if (x.IsNew)
						return 1;
					return -1;
				}
				return base.Compare(x, y);
			}
		}
	}

	public class ResolveContactListItem : DynamicEntity
	{
		readonly List<string> m_emailFields;
		readonly List<string> m_phoneFields;
		readonly AddressBookRecord m_record;
		bool m_imageRequested;

		public ResolveContactListItem(string entityName, List<string> emailFields, List<string> phoneFields, AddressBookRecord record)
			: base(entityName)
		{
			m_emailFields = emailFields;
			m_phoneFields = phoneFields;
			m_record = record;
		}

		public object Icon
		{
			get
			{
				// The image is requested at most once per item. Later reads, and items without an
				// image, return the entity's icon resource name.
				if (!IsNew && !m_imageRequested && (this.Meta["entityimage"] != null))
				{
					m_imageRequested = true;
					const int ThumbSize = 40;
					var img = DataImageCache.Instance.LoadImage(this, "entityimage", ThumbSize, ThumbSize);
					if (img != null)
						return img;
				}
				return "Home." + this.EntityName + ".png";
			}
		}

		public string Email
		{
			get
			{
				return FindFieldValue(m_emailFields, AddressBookRecordPropertyType.Email);
			}
		}

		public string PhoneNumber
		{
			get
			{
				return FindFieldValue(m_phoneFields, AddressBookRecordPropertyType.Phone);
			}
		}

		/// <summary>
		/// Returns "" for new items. Otherwise it returns the first field value that equals,
		/// ignoring case, a record property of the same category, or else the first non-empty field
		/// value. For example, email fields holding "a@x" and "b@x", with "B@X" in the record, give
		/// "b@x".
		/// </summary>
		string FindFieldValue(List<string> fields, AddressBookRecordPropertyType kind)
		{
			if (IsNew)
				return string.Empty;

			string all = string.Empty;
			foreach (string phone in fields)
			{
				var number = this.TryGetValue<string>(phone);
				if (!string.IsNullOrEmpty(number))
				{
					if (string.IsNullOrEmpty(all))
						all = number;

					foreach (var m in m_record.PropertyList)
					{
						if ((((int)m.Key & 0xff00) == (int)kind) && !string.IsNullOrEmpty(m.Value) && (string.Compare(number, m.Value, StringComparison.CurrentCultureIgnoreCase) == 0))
							return number;
					}
				}
			}
			return all;
		}
	}
}
