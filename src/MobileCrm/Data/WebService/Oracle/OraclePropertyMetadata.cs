/*
 * Links one Oracle field to a local property of an OracleEntityMetadata and converts values
 * between the two sides according to the local CrmType. Picklist values pass through
 * PickListMapper, keyed by the entity and property names. GetOracleOperator turns local filter
 * operator names into Oracle query operators, taking the property's type and the operand into
 * account for date comparisons and wildcard matches.
 */
using System;
using System.Globalization;
using System.Linq;
using Renvaren.Common;

namespace MobileCrm.Data.WebService.Oracle
{
	public sealed class OraclePropertyMetadata
	{
		/// <summary>
		/// renvarenMetaProperty must not be null, since its Name and Type are copied right away and
		/// are not re-read later.
		/// </summary>
		public OraclePropertyMetadata(OracleEntityMetadata ownerEntity, string oracleName, MetaProperty renvarenMetaProperty)
		{
			this.Entity = ownerEntity;
			this.OracleName = oracleName;

			this.RenvarenMetaProperty = renvarenMetaProperty;

			//set the mirrored properties if the Renvaren metaprop is known
			this.RenvarenName = renvarenMetaProperty.Name;
			this.RenvarenType = renvarenMetaProperty.Type;
		}

		public OracleEntityMetadata Entity { get; internal set; }

		public string RenvarenName { get; internal set; }

		public string OracleName { get; internal set; }

		public CrmType RenvarenType { get; internal set; }

		/// <summary>
		/// Gets a reference to the Renvaren metadata for this property.
		/// </summary>
		MetaProperty RenvarenMetaProperty { get; set; }

        private string _referencedRenvarenProperty;
        public string RenvarenReferencedProperty
        {
            get
            {
                // Null means not yet computed; an empty string is cached to mean "not a reference
                // holder". The marker is found case-insensitively, and the text before it is the
                // referenced property, so "parentid_rsclkp_name" gives "parentid".
                if (_referencedRenvarenProperty == null)
                {
                    //in case this corresponds to a Renvaren reference holder special property, find the referenced property
                    var rskIndex = RenvarenName.IndexOf("_rsclkp_", StringComparison.OrdinalIgnoreCase);
                    if (rskIndex != -1)
                    {
                        _referencedRenvarenProperty = RenvarenName.Substring(0, rskIndex);
                    }
                    else
                    {
                        _referencedRenvarenProperty = string.Empty;
                    }
                }

                return _referencedRenvarenProperty;
            }
        }

        public bool IsPrimaryKey
        {
            // Exact match against the owner entity's list of local key names.
            get{ return Entity.RenvarenPrimaryKeyNames.Contains(RenvarenName); }
        }

        public bool IsRenvarenReferenceHolder
        {
            get { return !string.IsNullOrEmpty(RenvarenReferencedProperty); }
        }

		public object GetRenvarenValue(string oracleValue)
		{
			if (oracleValue == null)
			{
				return null;
			}

			switch (this.RenvarenType)
			{
				case CrmType.Lookup:
					// A value that is not a valid GUID throws FormatException.
					return new Guid(oracleValue);

				case CrmType.String:
				case CrmType.Memo:
					return oracleValue;

				case CrmType.Integer:
				case CrmType.State:
					return Int32.Parse(oracleValue, NumberStyles.Integer, NumberFormatInfo.InvariantInfo);

				case CrmType.Picklist:
					return PickListMapper.GetPicklistValueFromExternalValue(Entity.RenvarenName, RenvarenName, oracleValue);

				case CrmType.Boolean:
					// Only "1", "true" and "True" count as true; "TRUE", "0" and any other text
					// give false.
					return oracleValue == "1" || oracleValue == "true" || oracleValue == "True";

				case CrmType.Float:
					// An empty string is returned unchanged as a string rather than parsed. The
					// Integer case parses without this guard, so an empty string there throws.
					return String.IsNullOrEmpty(oracleValue) ? (object)oracleValue :
						Double.Parse(oracleValue, NumberStyles.Float, NumberFormatInfo.InvariantInfo);

				case CrmType.Money:
				case CrmType.Decimal:
					// Allows a sign and a decimal point, but no thousands separator or exponent,
					// so "1,000.5" throws.
					return String.IsNullOrEmpty(oracleValue) ? (object)oracleValue :
						Decimal.Parse(oracleValue, NumberStyles.Integer | NumberStyles.AllowDecimalPoint, NumberFormatInfo.InvariantInfo);

				case CrmType.DateTime:
					// Text without an offset is read as UTC, and the result is always converted to
					// UTC.
					return DateTime.Parse(oracleValue, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);

				case CrmType.BigInt:
				case CrmType.RowVersion:
					return Int64.Parse(oracleValue, NumberStyles.Integer, NumberFormatInfo.InvariantInfo);

				default:
					return oracleValue;
			}
		}

		public string GetOracleValue(object renvarenValue)
		{
			if (renvarenValue == null)
			{
				return null;
			}

			if (RenvarenType == CrmType.Picklist)
			{
				// Integer-like values are mapped through PickListMapper. Any other text is sent as
				// it is.
				string externalName = Convert.ToString(renvarenValue);

				int renvarenPicklist;
				if (Int32.TryParse(externalName, out renvarenPicklist))
				{
					return PickListMapper.GetPicklistValueFromRenvarenValue(this.Entity.RenvarenName, this.RenvarenName, renvarenPicklist);
				}

				return externalName;
			}

			if (RenvarenType == CrmType.DateTime)
			{
				// Accepts a DateTime or parsable text. Any other type falls through to the generic
				// formatting at the end.
				var date = renvarenValue as DateTime?;
				if (!date.HasValue)
				{
					var text = renvarenValue as string;
					if (text != null)
					{
						date = DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
					}
				}

				if (date.HasValue)
				{
					// An Unspecified-kind value is treated as local time by ToUniversalTime before
					// formatting.
					var utc = date.Value.ToUniversalTime();
					return utc.ToString("o"); // o => ISO 8601 format with UTC designator
				}
			}

			// Invariant formatting keeps decimal points as '.', so 1.5 becomes "1.5".
			return string.Format(CultureInfo.InvariantCulture, "{0}", renvarenValue);
		}

		public static string GetOracleOperator(string renvarenOperator, OraclePropertyMetadata meta = null, object operandRenvarenValue = null)
		{
			switch (renvarenOperator)
			{
				case "and":
					return "And";
				case "or":
					return "Or";
				case "eq":
					return "=";
				case "ne":
					return "<>";
				case "in":
					return "IN";
				case "on-or-after":
					return "ONORAFTER";
				case "on-or-before":
					return "ONORBEFORE";
				case "between":
					return "BETWEEN";
				case "like":
					// The wildcard position picks the operator: "abc%" gives STARTSWITH, "%abc"
					// gives ENDSWITH, "%abc%" gives CONTAINS, and "abc" throws
					// NotSupportedException.
					if(operandRenvarenValue == null) throw new InvalidOperationException("Cannot map like operator without operand value provided.");
					var value = Convert.ToString(operandRenvarenValue, CultureInfo.InvariantCulture);
					bool startsWithPercent = value.StartsWith("%"), endsWithPercent = value.EndsWith("%");
					if (!startsWithPercent && !endsWithPercent) throw new NotSupportedException("The like operator for value that doesn't start or end with wildcard % is not supported.");
					if (!startsWithPercent) return "STARTSWITH";
					if (!endsWithPercent) return "ENDSWITH";
					else
					{
						if (!value.Contains("%")) return "=";
						return "CONTAINS"; //although situations like %%% inside value are odd to say the least...
					}
				case "not-like":
					// "abc" maps to "<>" and "%abc%" to DOESNOTCONTAIN. A wildcard on only one end
					// throws.
					if (operandRenvarenValue == null) throw new InvalidOperationException("Cannot map like operator without operand value provided.");
					var valueNotLike = Convert.ToString(operandRenvarenValue, CultureInfo.InvariantCulture);
                    bool startsWithPercentN = valueNotLike.StartsWith("%"), endsWithPercentN = valueNotLike.EndsWith("%");
                    if ((!startsWithPercentN && endsWithPercentN) || (startsWithPercentN && !endsWithPercentN)) throw new NotSupportedException("The not-like operator for value that doesn't start and end with wildcard % is not supported.");
					if (!valueNotLike.Contains("%")) return "<>";
					return "DOESNOTCONTAIN";
				case "not-null":
					return "ISNOTBLANK";
				case "null":
					return "ISBLANK";
				case "ge":
					// DateTime properties get word operators, while other types, or a null meta,
					// get symbol operators. The same rule applies to gt, le and lt.
					if (meta == null || meta.RenvarenType != CrmType.DateTime)
					{
						return " >= ";
					}
					return "ONORAFTER";
				case "gt":
					if (meta == null || meta.RenvarenType != CrmType.DateTime)
					{
						return ">";
					}
					return "AFTER";
				case "le":
					if (meta == null || meta.RenvarenType != CrmType.DateTime)
					{
						return "<=";
					}
					return "ONORBEFORE";
				case "lt":
					if (meta == null || meta.RenvarenType != CrmType.DateTime)
					{
						return "<";
					}
					return "BEFORE";
				default:
					// Matching is case-sensitive, so "EQ" falls through to this exception.
					throw new NotSupportedException("Unsupported operator " + renvarenOperator);
			}
		}

		public override string ToString()
		{
			// Gives "RenvarenName;OracleName;Type", for example "name;Name;String".
			return string.Join(";", RenvarenName, OracleName, RenvarenType);
		}
	}
}
