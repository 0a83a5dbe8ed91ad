/*
 * Wraps an email record kept as a dynamic entity, whose typed properties read and write named
 * fields through the indexer. CreateCopy builds a reply, reply-all or forward draft from an
 * existing mail, and GenerateCopyHeader renders the HTML header quoted in such drafts. A read flag
 * is loaded lazily from the renvaren_email table and written back there. Attachments come from a
 * child collection, and a cached filtered view hides inline ones, refreshed whenever that
 * collection raises a change. The description can be returned with HTML stripped, and that
 * stripped text is cached until the description is written.
 */
using System;
using System.ComponentModel;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Linq;

using MobileCrm.Data;
using MobileCrm.Data.Integration;

namespace MobileCrm.Model
{
	public class Email : MobileCrm.Data.DynamicEntity, IEmailEntity
	{
		/// <summary>
		/// The draft keeps the source's regarding object and tracking token, and the current user
		/// (Metadata.SystemUserId) is added as sender when the draft has a from list. Reply and
		/// ReplyAll fill recipients; every other action is treated as a forward. A "Hello" subject
		/// becomes the localized prefix followed by "Hello".
		/// </summary>
		public Email CreateCopy(EmailAction action)
		{
			Email email = DynamicEntity.CreateNew<Email>();
			email.IsOnline = IsOnline;
			email.TrySetValue("regardingobjectid", this.TryGetValue<object>("regardingobjectid"));
			email.TrySetValue("trackingtoken", this.TryGetValue<object>("trackingtoken"));
			IReference reference = Metadata.SystemUserId;
			IList<IReference> from = email.TryGetValue<IList<IReference>>("from");
			if (from != null)
				from.Add(reference);

			string prefix;
			string subject;
			string description;
			string threadId;
			string parentEmailId;
			if (action == EmailAction.Reply || action == EmailAction.ReplyAll)
			{
				var emailTo = email.TryGetValue<IList<IReference>>("to");
				if (emailTo != null)
				{
					// The source's senders become the reply's recipients, and ReplyAll then adds
					// the source's to list without the current user's reference.
					var thisFrom = TryGetValue<IList<IReference>>("from");
					if (thisFrom != null)
						CopyList(emailTo, thisFrom, null);

					if (action == EmailAction.ReplyAll)
					{
						var thisTo = TryGetValue<IList<IReference>>("to");
						if (thisTo != null)
							CopyList(emailTo, thisTo, reference);
					}
				}
				// Cc is copied only when both lists exist, and it does not depend on the to list
				// having been found.
				if (action == EmailAction.ReplyAll)
				{
					var emailCc = email.TryGetValue<IList<IReference>>("cc");
					var thisCc = TryGetValue<IList<IReference>>("cc");
					if (emailCc != null && thisCc != null)
						CopyList(emailCc, thisCc, reference);
				}
				prefix = Localization.Get("EmailSubjectPrefix.Reply");
				email.TrySetValue("renvaren_createdas", action == EmailAction.Reply ? Data.Integration.EmailCreatedAs.Reply : Data.Integration.EmailCreatedAs.ReplyAll);
			}
			else
			{
				prefix = Localization.Get("EmailSubjectPrefix.Forward");
				email.TrySetValue("renvaren_createdas", Data.Integration.EmailCreatedAs.Forward);
			}
			// Only a null subject is skipped, so an empty subject still gets the prefix;
			// description and thread id, by contrast, are copied only when non-empty.
			if ((subject = TryGetValue<string>("subject")) != null)
				email.TrySetValue("subject", prefix + subject);
			if (!string.IsNullOrEmpty(description = TryGetValue<string>("description")))
				email.TrySetValue("description", description);
			if (!string.IsNullOrEmpty(threadId = TryGetValue<string>("renvaren_threadid")))
				email.TrySetValue("renvaren_threadid", threadId);
			// The source mail's renvaren_emailid becomes the copy's renvaren_createdfrom, linking the
			// draft to the mail it came from.
			if (!string.IsNullOrEmpty(parentEmailId = TryGetValue<string>("renvaren_emailid")))
				email.TrySetValue("renvaren_createdfrom", parentEmailId);
			return email;
		}

		/// <summary>
		/// Appends src to dst in order, leaving out items equal to ignore by object.Equals; with a
		/// null ignore, null members are left out, and duplicates already in dst are kept.
		/// </summary>
		private static void CopyList(IList<IReference> dst, IList<IReference> src, IReference ignore)
		{
			foreach (var member in src)
			{
				if (!object.Equals(member, ignore))
					dst.Add(member);
			}
		}

		public bool IsLocalEmailOnly
		{
			get { return base.IsExternal; }
			set { base.IsExternal = value; }
		}

		/// <summary>
		/// Encodes the read state as 2 for not yet loaded, 0 for unknown, 1 for read and -1 for
		/// unread; it is loaded once per instance and later changes in the table are only seen
		/// through this setter.
		/// </summary>
		int m_isRead = 2;
		public bool? IsRead
		{
			get
			{
				if (m_isRead == 2)
				{
					m_isRead = 0;
					// When the entity is disabled the state stays 0, so the getter keeps returning
					// null without querying again.
					if (Metadata.IsEntityEnabled("renvaren_email"))
					{
						// Any result that is not a boxed bool, such as no row, leaves unread null
						// and the state unknown.
						bool? unread = Renvaren.Data.Database.Instance.ExecuteScalar("SELECT renvaren_unread FROM renvaren_email WHERE renvaren_activityid=?", Id) as bool?;
						if (unread == true)
							m_isRead = -1;
						else if (unread == false)
							m_isRead = 1;
					}
				}
				if (m_isRead < 0)
					return false;
				if (m_isRead > 0)
					return true;
				return null;
			}
			set
			{
				// Reading IsRead here forces the lazy load, so a write is stored only when a
				// renvaren_email row gave a known state; with no state known the assignment is
				// dropped.
				if (value.HasValue && Metadata.IsEntityEnabled("renvaren_email") && this.IsRead != null)
				{
					// The cached state is updated before the write, so the getter reports the new
					// value at once.
					m_isRead = value.Value ? 1 : -1;
					// The column holds the inverse flag, so setting IsRead to true writes
					// renvaren_unread = false.
					Renvaren.Data.Database.Instance.ExecuteSingleNonQuery("UPDATE renvaren_email SET renvaren_unread=? WHERE renvaren_activityid=?", value == false, Id);
				}
			}
		}

		public DynamicEntityCollection Attachments
		{
			get { return GetChildrenCollection("activitymimeattachment.objectid"); }
		}

		Renvaren.Data.CollectionView m_visibleAttachments;
		/// <summary>
		/// Returns the raw collection when it is null or every item is standard; otherwise it
		/// returns a filtered view that is cached while its Source is the same collection object. A
		/// replaced collection unregisters the old view first. With three attachments, one marked
		/// IsInline, the view shows two.
		/// </summary>
		public IList VisibleAttachments
		{
			get
			{
				var attachments = Attachments;
				if (m_visibleAttachments != null)
				{
					if (m_visibleAttachments.Source == attachments)
						return m_visibleAttachments;
					m_visibleAttachments.Unregister();
					m_visibleAttachments = null;
				}
				if (attachments == null || attachments.All(IsStandardAttachment))
					return attachments;

				m_visibleAttachments = new Renvaren.Data.CollectionView(attachments);
				m_visibleAttachments.Filter = IsStandardAttachment;
				return m_visibleAttachments;
			}
		}

		/// <summary>
		/// Items that are not a DynamicEntity make the cast throw.
		/// </summary>
		public static bool IsStandardAttachment(object attachment)
		{
			return !((MobileCrm.Data.DynamicEntity)attachment).IsCustomProperty("IsInline");
		}

		/// <summary>
		/// Any child change is raised as an Attachments change, which refreshes the view and also
		/// raises VisibleAttachments.
		/// </summary>
		protected override void ChildrenCollectionChanged(object sender, ListChangedEventArgs e)
		{
			OnPropertyChanged("Attachments");
		}

		public override void OnPropertyChanged(string name)
		{
			base.OnPropertyChanged(name);
			if (name == "Attachments")
			{
				if (m_visibleAttachments != null)
					m_visibleAttachments.Refresh();
				OnPropertyChanged("VisibleAttachments");
			}
		}

		/// <summary>
		/// The action is not used; lines come in the order From, Date, To, CC, Subject, each ending
		/// in a break, and missing or null fields are left out.
		/// </summary>
		public string GenerateCopyHeader(EmailAction action)
		{
			var sb = new StringBuilder();
			AppendField(sb, "From", "from");
			AppendField(sb, "Date", "createdon");
			AppendField(sb, "To", "to");
			AppendField(sb, "CC", "cc");
			AppendField(sb, "Subject", "subject");
			return sb.ToString();
		}

		private void AppendField(StringBuilder sb, string label, string propName)
		{
			object val;
			// A field that cannot be read, or holds null, adds nothing, not even the label.
			if (!TryGetValue(propName, out val) || val == null)
				return;

			var reflist = val as IList<IReference>;
			if (reflist != null)
			{
				if (reflist.Count <= 0)
					return;

				sb.Append("<b>");
				sb.Append(label);
				sb.Append(": </b>");
				bool first = true;
				foreach (var r in reflist)
				{
					if (!first)
						sb.Append(", ");
					first = false;
					AppendEmailParty(sb, r);
				}
			}
			else
			{
				sb.Append("<b>");
				sb.Append(label);
				sb.Append(": </b>");
				// Non-list values such as the creation date are formatted with the current
				// culture, then HTML-encoded.
				sb.Append(System.Net.WebUtility.HtmlEncode(string.Format(CultureInfo.CurrentCulture, "{0}", val)));
			}
			sb.Append("<br/>");
		}

		/// <summary>
		/// An activity party shows its EmailName and any other reference shows PrimaryName; a
		/// non-empty address follows as a mailto link inside encoded angle brackets, with both the
		/// href and the link text encoded.
		/// </summary>
		private static void AppendEmailParty(StringBuilder sb, IReference r)
		{
			ActivityParty ap = r as ActivityParty;
			if (ap != null)
				sb.Append(System.Net.WebUtility.HtmlEncode(ap.EmailName));
			else
				sb.Append(System.Net.WebUtility.HtmlEncode(r.PrimaryName));
			if (ap != null && !string.IsNullOrEmpty(ap.AddressUsed))
			{
				string address = System.Net.WebUtility.HtmlEncode(ap.AddressUsed);
				sb.Append(" &lt;");
				sb.Append("<a href='mailto:");
				sb.Append(address);
				sb.Append("'>");
				sb.Append(address);
				sb.Append("</a>&gt;");
			}
		}

		public bool DisabledPropertyChanged { get; set; }

		/// <summary>
		/// While DisabledPropertyChanged is set, the scheduledstart copy and the base notification
		/// are both skipped.
		/// </summary>
		protected override void OnDynamicPropertyChanged(string propertyName)
		{
			if(DisabledPropertyChanged)
				return;
			if(propertyName == "scheduledend")
				ScheduledStart = ScheduledEnd;
			base.OnDynamicPropertyChanged(propertyName);
		}

		public static bool IsEditableStatus(EmailStatus status)
		{
			return IsEditableStatus("email", (int)status);
		}

		int? m_descriptionIndex;
		bool? m_descriptionReturnStripped;
		string m_descriptionStripped;
		/// <summary>
		/// A description write clears the cached stripped text and sets stripping to false even
		/// when the setting was not yet resolved, so from then on this instance returns the raw
		/// description.
		/// </summary>
		public override bool SetPropertyValue(int index, object value)
		{
			if(m_descriptionReturnStripped != false && index == DescriptionIndex)
			{
				m_descriptionReturnStripped = false;
				m_descriptionStripped = null;
			}
			return base.SetPropertyValue(index, value);
		}
		/// <summary>
		/// The stripped text is computed once and reused, and a null description yields an empty
		/// string rather than null.
		/// </summary>
		public override object GetPropertyValue(int index, bool formatted)
		{
			if(!DescriptionReturnStripped || index != DescriptionIndex)
				return base.GetPropertyValue(index, formatted);
			if(m_descriptionStripped == null)
			{
				var val = base.GetPropertyValue(index, formatted);
				m_descriptionStripped = val == null ? string.Empty : HtmlTools.RegexStripHTML(val as string);
			}
			return m_descriptionStripped;
		}
		int DescriptionIndex
		{
			get
			{
				// The description's position in the repository's property list is looked up once
				// per instance.
				if(!m_descriptionIndex.HasValue)
					m_descriptionIndex = Repository.Properties.IndexOf("description");
				return m_descriptionIndex.Value;
			}
		}
		public bool DescriptionReturnStripped
		{
			get
			{
				if(!m_descriptionReturnStripped.HasValue)
				{
					AppSettings settings = AppSettings.Instance;
					// Stripping is on by default only when neither SyncEmailAsText nor
					// UseHtmlEmail is set.
					m_descriptionReturnStripped = !settings.SyncEmailAsText && !settings.UseHtmlEmail;
				}
				return m_descriptionReturnStripped.Value;
			}
			set { m_descriptionReturnStripped = value; }
		}

		[EditorBrowsable(EditorBrowsableState.Never)]
		public Email() : base("email")
		{
		}

		/// <summary>
		/// Unboxing to a non-nullable type throws when the field is null, which also applies to
		/// DirectionCode, PriorityCode and StatusCode.
		/// </summary>
		public Guid ActivityId
		{
			get { return (Guid)this["activityid"]; }
			set { this["activityid"] = value; }
		}

		public int? ActualDurationMinutes
		{
			get { return (int?)this["actualdurationminutes"]; }
			set { this["actualdurationminutes"] = value; }
		}

		public IList<IReference> cc
		{
			get { return (IList<IReference>)this["cc"]; }
			set { this["cc"] = value; }
		}

		public DateTime? CreatedOn
		{
			get { return (DateTime?)this["createdon"]; }
			set { this["createdon"] = value; }
		}

		public string Description
		{
			get { return (string)this[EmailModel.Schema.description]; }
			set { this[EmailModel.Schema.description] = value; }
		}

		public bool DirectionCode
		{
			get { return (bool)this["directioncode"]; }
			set { this["directioncode"] = value; }
		}

		public IList<IReference> from
		{
			get { return (IList<IReference>)this["from"]; }
			set { this["from"] = value; }
		}

		public DateTime? ModifiedOn
		{
			get { return (DateTime?)this["modifiedon"]; }
			set { this["modifiedon"] = value; }
		}

		public IReference OwnerId
		{
			get { return (IReference)this["ownerid"]; }
			set { this["ownerid"] = value; }
		}

		public EmailPriority PriorityCode
		{
			get { return (EmailPriority)(int)this["prioritycode"]; }
			set { this["prioritycode"] = value; }
		}

		public IReference RegardingObjectId
		{
			get { return (IReference)this["regardingobjectid"]; }
			set { this["regardingobjectid"] = value; }
		}

		public DateTime? ScheduledEnd
		{
			get { return (DateTime?)this["scheduledend"]; }
			set { this["scheduledend"] = value; }
		}

		public DateTime? ScheduledStart
		{
			get { return (DateTime?)this["scheduledstart"]; }
			set { this["scheduledstart"] = value; }
		}

		public EmailStatus StatusCode
		{
			get { return (EmailStatus)(int)this["statuscode"]; }
			set { this["statuscode"] = value; }
		}

		public string Subject
		{
			get { return (string)this[EmailModel.Schema.subject]; }
			set { this[EmailModel.Schema.subject] = value; }
		}

		public IList<IReference> to
		{
			get { return (IList<IReference>)this["to"]; }
			set { this["to"] = value; }
		}

		public string TrackingToken
		{
			get { return (string)this["trackingtoken"]; }
			set { this["trackingtoken"] = value; }
		}
	}
}
