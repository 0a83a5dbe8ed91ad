/*
 * Wraps entities offered for party-list selection so that an email address travels with them.
 * PartyLookupListItem copies a source entity's fields and keeps the chosen email, which
 * TryResolveEmailAddress returns before it searches any entity fields. ExternalContact is a record
 * under a virtual entity name, with its name and email held in indexer fields and its metadata
 * read from the repository passed to its constructor, such as the shared one CreateRepository
 * builds. Party lists turn an ExternalContact into a direct party built from NameAndEmail, and a
 * direct party compares equal to it by Email, ignoring case.
 */
using System;
using Renvaren.Common;

namespace MobileCrm.Data
{
	/// <summary>
	/// Represents an entity which can be selected for party list property.
	/// </summary>
	public class PartyLookupListItem : DynamicEntity
    {
        /// <summary>
        /// Instantiates new instance.
        /// </summary>
        /// <param name="source">Source party list item.</param>
        /// <param name="email">Email used.</param>
		public PartyLookupListItem(DynamicEntity source, string email)
            : base(source.EntityName)
        {
            this.Copy(source);
            Email = email;
        }
		
		/// <summary>
		/// Gets used email.
		/// </summary>
		public string Email { get; private set; }
	}

	/// <summary>
	/// Represents external contact with virtual email address.
	/// </summary>
    public class ExternalContact : DynamicEntity
    {
        private string m_emailKind;

        private const string VirtualExternalContact = "@virtualcontact";
        public ExternalContact(DynamicRepository repo, string name, string email, string kind, string externalId)
            : base(VirtualExternalContact)
        {
            this.Repository = repo;
            this.InitializeNewEntity();
            this["name"] = name;
            this["email"] = email;
            this.ExternalId = externalId;
            m_emailKind = kind;
        }

        public string NameLabel
        {
            get
            {
                return (string)this["name"];
            }
        }
        public string EmailLabel
        {
            get { return Email + "  (" + m_emailKind + ")"; }
        }
        public string Email
        {
            get { return (string)this["email"]; }
        }

        public string ExternalIcon
        {
            get
            {
                // The phone icon stays only when SourceType is null; the Google source gets its
                // own icon, and every other value gets the email icon.
                string icon = "☎"; //Phone only
                if (this.SourceType != null)
                {
                    switch (this.SourceType.Value)
                    {
                        case (int)Integration.Source.Google:
                            icon = "Ⓖ"; //Gmail
                            break;
                        default:
                            icon = "Ⓔ"; //Email
                            break;
                    }
                }
                return icon;
            }
        }

        public int? SourceType { get; set; }

        /// <summary>
        /// Gets display text with first and email name.
        /// </summary>
        /// <returns>name and email.</returns>
        public string NameAndEmail
        {
            get
            {
                // Yields "Name <address>", which ActivityParty.Create splits at the last " <" and
                // the trailing '>' to keep the bare address while the whole text becomes the
                // label.
                return this["name"] + " <" + Email + '>';
            }
        }

        public override MetaEntity Meta
        {
            get { return this.Repository.MetaEntity; }
        }

        static DynamicRepository SRepo;
        public static DynamicRepository CreateRepository()
        {
            // The repository is built on the first call and cached in the static field, so every
            // later call returns the same instance.
            if (SRepo == null)
            {
                var meta = new MetaEntity(VirtualExternalContact, "id", "name", -18, 0, 0);
                meta.Add(new MetaProperty("email", CrmType.String));
                meta.Add(new MetaProperty("id", CrmType.UniqueIdentifier));
                meta.Add(new MetaProperty("name", CrmType.String));
                meta.Add(new MetaProperty("renvaren_externalid", CrmType.String));
                var fetch = new FetchXml.Fetch(meta);
                fetch.Entity.AddAttributes();
                SRepo = new DynamicRepository(fetch, typeof(DynamicEntity), false);
            }
            return SRepo;
        }
    }
}
