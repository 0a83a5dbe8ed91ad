using System;
using System.Collections.Generic;
using System.Data;
using System.Collections;
using System.Linq;
using System.Text;
using Renvaren.Common;
using Renvaren.Data;

namespace MobileCrm.Data
{
	/// <summary>
	/// Entity reference, which refers to activity party related.
	/// </summary>
	public class ActivityParty : Reference
    {
        /// <summary>
        /// List of system properties which don't hold multiple activity parties.
        /// </summary>
        public static readonly string[] SingluarPartyProperties = { "ownerid", "regardingobjectid" };
        /// <summary>
        /// Column name looked up in metadata; the column may be absent, and then AddressUsedIndex
        /// returns -1.
        /// </summary>
        private const string AddressUsedProperty = "addressused";

        /// <summary>
        /// Initializes new ActivityParty.
        /// </summary>
		/// <param name="id">Document Id</param> 
		/// <param name="entityName">Document entity name</param>
		/// <param name="typeCode">Participation type code</param>
        public ActivityParty(Guid id, string entityName, object typeCode)
            : this(id, entityName, typeCode, null)
        { }
        /// <summary>
        /// Initializes ActivityParty.
        /// </summary>
		/// <param name="id">Document Id</param>
		/// <param name="entityName">Document entity name</param>
		/// <param name="typeCode">Participation type code</param>
		/// <param name="label">The primary name of the entity</param>
		public ActivityParty(Guid id, string entityName, object typeCode, string label)
            : base(id, entityName, label, label == null)
        {
            this.ParticipationType = typeCode;
        }

        /// <summary>
        /// Gets or sets an id of the party in the external location.
        /// </summary>
        public string ExternalId { get; set; }
        /// <summary>
        /// Gets the participation type for the specified document party.
        /// </summary>
        public object ParticipationType { get; private set; }
        /// <summary>
        /// Email address used for correct display of activity party recipient and corresponding card in the document detail.
        /// </summary>
        public string AddressUsed { get; set; }
        /// <summary>
        /// Gets party's display name or email when AddressUsed contains actual human readable name.
        /// </summary>
        /// <remarks>
        /// This property returns just the part of PrimaryName that is the name of the person not the whole email
        /// </remarks>
        public string EmailName
        {
            get
            {
                string name = this.PrimaryName;
                if (!string.IsNullOrEmpty(name) && name[name.Length - 1] == '>')
                {
                    int lastIndex;
                    if ((lastIndex = name.LastIndexOf(" <")) >= 0)
                        name = name.Substring(0, lastIndex);
                }
                return name;
            }
        }
        public override int GetHashCode()
        {
            // Direct parties hash by address to agree with Equals; AddressUsed must not be null
            // for them.
            if (this.IsDirectParty) return StringComparer.OrdinalIgnoreCase.GetHashCode(this.AddressUsed);
            return base.GetHashCode();
        }
        public override bool Equals(object obj)
        {
            // A direct party matches another direct party or an external contact only by address,
            // ignoring case.
            if (this.IsDirectParty)
            {
                ActivityParty ap = obj as ActivityParty;
                if (ap != null && ap.IsDirectParty)
                    return AddressEquals(ap.AddressUsed);
                ExternalContact ec = obj as ExternalContact;
                if (ec != null)
                    return AddressEquals(ec.Email);
            }
            bool baseEquals = base.Equals(obj);
            if (baseEquals)
            {
                ActivityParty ap = obj as ActivityParty;
                if (ap != null)
                {
                    // A blank address on either side counts as a match, so the same record matches
                    // whether or not an address was chosen.
                    return string.IsNullOrEmpty(this.AddressUsed) ||
                        string.IsNullOrEmpty(ap.AddressUsed) ||
                        AddressEquals(ap.AddressUsed);
                }
                PartyLookupListItem pe = obj as PartyLookupListItem;
                if (pe != null)
                    return AddressEquals(pe.Email);
            }
            return baseEquals;
        }
        private bool AddressEquals(string address)
        {
            // Null and empty addresses are treated as equal.
            if (string.IsNullOrEmpty(this.AddressUsed) && string.IsNullOrEmpty(address)) return true;
            return string.Compare(this.AddressUsed, address, StringComparison.OrdinalIgnoreCase) == 0;
        }
        /// <summary>
        /// Gets or sets a value indicating that this is direct party.
        /// </summary>
        public bool IsDirectParty { get; set; }

        /// <summary>
        /// Reads and loads valid activity parties from database.
        /// </summary>
        public static List<ActivityParty> Load(IDatabase db, Guid activityId)
        {
            return Load(db, activityId, false);
        }

        /// <summary>
        /// Reads and loads activity parties from database.
        /// </summary>
        /// <param name="ignoreUnknown">Specifies whether to ignore unknown parties from database which have blank or unknown id and partyIdTarget and a blank address</param>
        /// <returns>Returns list of activity parties.</returns>
        public static List<ActivityParty> Load(IDatabase db, Guid activityId, bool ignoreUnknown)
        {
            List<ActivityParty> result = new List<ActivityParty>();

            string sql = "SELECT partyid, partyidTarget, participationtypemask FROM [activityparty] WHERE [activityid]=?";
            // The addressused column is read only when the metadata defines it.
            bool hasAdressUsed = AddressUsedIndex() >= 0;
            if (hasAdressUsed)
                sql = "SELECT partyid, partyidTarget, participationtypemask, addressused FROM [activityparty] WHERE [activityid]=?";
            using (var reader = db.ExecuteReader(sql, activityId))
            {
                while (reader.Read())
                {
                    object typeCode = reader.GetValue(2);
                    var id = reader.GetValue(0) as Guid?;
                    // A null or empty partyid marks a party entered by address only.
                    bool isKnown = id != null && id.Value != Guid.Empty;
                    string entityName = reader.GetSafeString(1);
                    string primaryName = null;
                    string addressUsed = null;

                    if (hasAdressUsed)
                        addressUsed = reader.GetSafeString(3);
                    if (ignoreUnknown) //Activity party is invalid if both id are blank/unknown. We are ignoring invalid parties we cannot do anything with.
                    {
                        // Kept when there is a known id with a target entity, or no id but an
                        // address.
                        if ((isKnown && !string.IsNullOrEmpty(entityName)) || (!isKnown && !string.IsNullOrEmpty(addressUsed)))
                        {
                            ActivityParty ap = Create(id, entityName, typeCode, primaryName, addressUsed);
                            if (ap != null)
                                result.Add(ap);
                        }
                    }
                    else
                    {
                        // Create still returns null for rows with neither id nor address, so those
                        // are dropped here too.
                        ActivityParty ap = Create(id, entityName, typeCode, primaryName, addressUsed);
                        if (ap != null)
                            result.Add(ap);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Creates new instance of ActivityParty.
        /// </summary>
        public static ActivityParty Create(Guid? partyId, string partyIdTarget, object typeCode, string partyIdLabel, string addressUsed)
        {
            bool isDirectParty = false;
            // A party with no id is a direct email; it gets a new random id so it can exist in
            // lists, and Save writes null instead.
            if (!partyId.HasValue || partyId.Value == Guid.Empty)
            { //direct email
                if (string.IsNullOrEmpty(addressUsed))
                    return null;
                partyId = Guid.NewGuid();
                isDirectParty = true;
                var address = addressUsed;
                if (addressUsed[addressUsed.Length - 1] == '>') //passed text is in a format Display Name <address>
                {
                    int pos = addressUsed.LastIndexOf(" <");
                    if (pos >= 0)
                    {
                        address = addressUsed;
                        addressUsed = addressUsed.Substring(pos + 2, addressUsed.Length - pos - 3);
                    }
                }
                if (string.IsNullOrEmpty(partyIdLabel))
                {
                    partyIdLabel = address;
                }
            }
            var apNew = new ActivityParty(partyId.Value, partyIdTarget, typeCode, partyIdLabel) { IsDirectParty = isDirectParty, AddressUsed = addressUsed };
            return apNew;
        }
        /// <summary>
        /// Saves activity set for specified activity.
        /// </summary>
        /// <param name="db">The interface through which you access the database.</param>
        /// <param name="activityId">Id of activity to save set.</param>
        /// <param name="activityEntityName">EntityName of activity to save set.</param>
        /// <param name="partyList">The set of ActivityParty objects to save for this activity.</param>
        /// <param name="participationMask">Participation type values to delete.</param>
        public static void Save(IDatabase db, Guid activityId, string activityEntityName, IEnumerable<ActivityParty> partyList, HashSet<object> participationMask = null)
        {
            // The delete and the inserts run in one transaction, so a failure leaves the previous
            // party set in place.
            using (ITransaction tran = db.BeginTransaction())
            {
                //delete current set for this activity
                string query = "DELETE FROM [activityparty] WHERE [activityid]=?";
                List<object> queryArgs = new List<object>() { activityId };
                // With a mask, only rows of those participation types are deleted, so other types
                // survive a partial save.
                if (participationMask != null)
                {
                    StringBuilder part = new StringBuilder();
                    part.Append(" AND participationtypemask IN ( ");
                    foreach (var i in participationMask)
                    {
                        part.Append("?,");
                        queryArgs.Add(Convert.ToString(i));
                    }
                    // Turns the trailing comma into the closing parenthesis; an empty mask would
                    // leave "IN ( )" and is not guarded.
                    part[part.Length - 1] = ')';
                    part.Append(' ');
                    query += part.ToString();
                }
                db.ExecuteSingleNonQuery(query, queryArgs.ToArray());

                //save passed set
                int addressUsedIndex = AddressUsedIndex();
                // Six base columns, plus addressused when the metadata defines it.
                object[] values = new object[addressUsedIndex >= 0 ? 7 : 6];
                MultiInsertDataRecord miList = new MultiInsertDataRecord(db, "activityparty", false, null);
                foreach (var r in partyList)
                {
                    object partyId = r.Id;
                    object partyIdTarget = r.EntityName;
                    string addressUsed = r.AddressUsed;
                    if (r.IsDirectParty)
                    {
                        // Direct parties are stored with no id or target; the display name is
                        // packed into addressused as "Name <address>".
                        partyId = null;
                        partyIdTarget = null;
                        string addressName = r.PrimaryName;
                        if (!string.IsNullOrEmpty(addressName) && addressName != addressUsed)
                        {
                            string ending = " <" + addressUsed + '>';
                            addressUsed = addressName;
                            if (!addressName.EndsWith(ending))
                                addressUsed += ending;
                        }
                    }

                    int i = 0;
                    // Each step skips the slot reserved for addressused, so the remaining values
                    // keep the table's column order wherever that column sits.
                    if (addressUsedIndex == i) i++;
                    values[i++] = activityId;
                    if (addressUsedIndex == i) i++;
                    values[i++] = Guid.NewGuid();
                    if (addressUsedIndex == i) i++;
                    values[i++] = r.ParticipationType;
                    if (addressUsedIndex == i) i++;
                    values[i++] = partyId;
                    if (addressUsedIndex == i) i++;
                    values[i++] = activityEntityName;
                    if (addressUsedIndex == i) i++;
                    values[i++] = partyIdTarget;
                    if (addressUsedIndex >= 0)
                        values[addressUsedIndex] = addressUsed ?? (object)DBNull.Value;

                    // The same values array is reused for every row, so AddRow must take the
                    // values before the next iteration overwrites them.
                    miList.AddRow(values);
                }
                miList.Flush();
                tran.Commit();
            }
        }

        /// <summary>
        /// Parses a semicolon separated list of addresses into direct parties.
        /// </summary>
        /// <param name="stringList">The semicolon separated addresses.</param>
        /// <returns>The list of parties or null if the input is null.</returns>
        public static IList ParseStringList(string stringList)
        {
            if (stringList != null)
                return stringList.Split(new string[] { ";" }, StringSplitOptions.RemoveEmptyEntries).Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => 
                {
                    x = x.Trim();
                    // A null id makes these direct parties, and the participation
                    // type is fixed to "0".
                    return ActivityParty.Create(null, null, "0", x, x); 
                }).ToList();
            else 
                return null;
        }

        /// <summary>
        /// Updates property that allows to store one value only.
        /// </summary>
        /// <param name="db">The interface through which you access the database.</param>
        /// <param name="activityId">Id of activity to update.</param>
        /// <param name="propMeta">Propery metadata.</param>
        /// <param name="partyId">Updated party Id.</param>
        /// <param name="partyEntityName">Updated party EntityName.</param>
        public static void UpdateSingularParty(IDatabase db, Guid activityId, MetaProperty propMeta, Guid partyId, string partyEntityName)
        {
            object participationType = propMeta.ActivityPartyType;
            // Replaces every existing row of this participation type, keeping the property to a
            // single party.
            db.ExecuteSingleNonQuery("DELETE FROM activityparty WHERE activityid=? AND participationtypemask=?", activityId, participationType);
            List<object> row = new List<object>() { activityId, Guid.NewGuid(), participationType, partyId, propMeta.Entity.Name, partyEntityName };
            InsertParty(db, row, null);
        }

        private static void InsertParty(IDatabase db, List<object> values, string addressUsed)
        {
            string sql = "INSERT INTO activityparty VALUES (?,?,?,?,?,?)";
            int index = AddressUsedIndex();
            if (index >= 0)
            {
                // Inserts addressused at its metadata position so the positional VALUES list lines
                // up with the table's columns.
                values.Insert(index, addressUsed ?? (object)DBNull.Value);
                sql = "INSERT INTO activityparty VALUES (?,?,?,?,?,?,?)";
            }
            db.ExecuteSingleNonQuery(sql, values);
        }

        /// <summary>
        /// Gets index of AddressUsed property in the activityparty metadata.
        /// </summary>
        public static int AddressUsedIndex()
        {
            return Metadata.Entities["activityparty"].IndexOf(AddressUsedProperty);
        }
    }
}
