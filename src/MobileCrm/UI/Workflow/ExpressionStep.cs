/*
 * Resolves the variable and argument strings that workflow steps load from XML into runtime
 * values, types and display text through an ExecutionContext. GetArgumentValue and GetArgumentType
 * both parse SerializedArguments into ExpArg objects on first use and share that cached list.
 * ExpArg reads each argument: a "var:" prefix names a context variable, and any other "Type:value"
 * string becomes a constant converted with invariant culture. GetVariableOrArgumentAsText turns
 * picklist values into labels from formatted context variables or Localization.
 * GetBroadestNumberType picks a result type for combining two numeric operands.
 */
namespace MobileCrm.UI.Workflow
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Xml.Serialization;
	using MobileCrm.Data;
    using Renvaren.UI;


	/// <summary>
	/// Base for common functionality like getting variable values or arguments formatted as text there is
	/// a want (Actions have Variables and Arguments, CompareSteps only have Variables)
	/// </summary>
	public class ExpressionStep : Step
	{
        /// <summary>
        /// Parsed form of SerializedArguments, built once by whichever getter runs first. It is not
        /// rebuilt if SerializedArguments changes afterward.
        /// </summary>
        private List<ExpArg> m_args;


		public ExpressionStep()
		{
			// Starts non-null so the Count checks in the getters work on a step with no "arg"
			// elements.
			this.SerializedArguments = new List<string>();
		}


		[XmlElement("var")]
		public string SerializedVariable { get; set; }


		[XmlElement("arg")]
		public List<string> SerializedArguments { get; set; }


		public object GetVariableValue(ExecutionContext context)
		{
			return context.GetVariable(this.SerializedVariable);
		}


		public CrmType GetVariableType(ExecutionContext context)
		{
			return context.GetVariableType(this.SerializedVariable);
		}


		public object GetArgumentValue(ExecutionContext context, int idx)
		{
			if (idx >= this.SerializedArguments.Count)
			{
				// With two arguments, idx 2 throws "Argument out of bounds 2/2".
				throw new InvalidOperationException("Argument out of bounds " + idx + "/" + this.SerializedArguments.Count);
			}

            if (this.m_args == null)
            {
                // A malformed argument string throws here, on the first lookup, rather than when
                // the step is deserialized.
                this.m_args = this.SerializedArguments.Select(s => new ExpArg(s)).ToList();
            }

			ExpArg arg = this.m_args[idx];
            object value = null;

            // Variables are read from the context on every call. Constants return the value parsed
            // once by ExpArg.
            if (arg.IsVariable)
            {
                value = context.GetVariable((string)arg.Value);
            }
            else
            {
                value = arg.Value;
            }

			return value;
		}


		public string GetArgumentValueAsText(ExecutionContext context, int idx)
		{
            object val = GetArgumentValue(context, idx);
            CrmType argType = GetArgumentType(context, idx);

            // Passes the non-negative idx as varOrArg, so the text is built from the argument
            // string rather than from SerializedVariable.
            return GetVariableOrArgumentAsText(context, val, argType, idx);
		}


        /// <summary>
        /// Formats the value as text in the same manner as GetArgumentValueAsText handles picklist values
        /// </summary>       
        /// <remarks>
        /// Some workflow artifacts may not match names of picklist fields. In that cases you need to force correct name into varOrArg.
        /// In target ResourceID we save variable name as "Entity.ResourceId.FormattedValue". But field name is "ResourceId" 
        /// </remarks>
        public string GetVariableOrArgumentAsText(ExecutionContext context, object value, CrmType argType, int varOrArg)
        {
            if (argType.IsPicklist())
            {
                // A negative varOrArg selects the step's variable. Otherwise the first four
                // characters, the length of "var:", are dropped, so "var:Entity.statuscode"
                // becomes "Entity.statuscode".
                string fieldName = varOrArg < 0 ? this.SerializedVariable : this.SerializedArguments[varOrArg].Substring(4);

                try
                {
                    // A dotted name reads the companion "<name>.formatted" variable. A missing or
                    // non-string result gives an empty string, and an exception is swallowed so
                    // the code falls back to Localization.
                    if (fieldName.IndexOf('.') > 0)
                    {
                        return context.GetVariable(fieldName + ".formatted") as string ?? string.Empty;
                    }
                }
                catch
                {
                }
                // Every "Entity" in the name is replaced by the context's entity name and the raw
                // value is appended. For example, "Entity.statuscode" with entity "account" and
                // value 2 gives the key "account.statuscode.2".
                return Localization.Get(fieldName.Replace("Entity", context.EntityName) + "." + value);
            }

            // Values that are not picklists are shown with ToString, and null becomes an empty
            // string.
            if (value != null)
            {
                return value.ToString();
            }

            return string.Empty;
        }


        public CrmType GetArgumentType(ExecutionContext context, int idx)
        {
            if (idx >= this.SerializedArguments.Count)
            {
                throw new InvalidOperationException("Argument out of bounds " + idx + "/" + this.SerializedArguments.Count);
            }

            if (this.m_args == null)
            {
                // This is the same cache GetArgumentValue builds, so the arguments are parsed only
                // once whichever method is called first.
                this.m_args = this.SerializedArguments.Select(s => new ExpArg(s)).ToList();
            }

            ExpArg arg = this.m_args[idx];
            if (arg.IsVariable)
            {
                return context.GetVariableType((string)arg.Value);
            }
            else
            {
                // A constant's type comes from the prefix before its colon.
                return arg.ConstantType;
            }
        }


        /// <summary>
        /// Integer defers to the other type, and Double defers to any type other than Integer.
        /// Everything else yields Decimal. Integer+Double gives Double, Double+Decimal gives
        /// Decimal, and Decimal+Double gives Decimal.
        /// </summary>
        protected CrmType GetBroadestNumberType(CrmType argType1, CrmType argType2)
        {   // result type can be inaccurate, but value should be good
            // http://msdn.microsoft.com/en-us/library/f83s4dz5.aspx
            if (argType1 == CrmType.Integer)
            {
                return argType2;
            }
            if (argType2 == CrmType.Integer)
            {
                return argType1;
            }
            if (argType1 == CrmType.Double)
            {
                return argType2;
            }
            return CrmType.Decimal;
        }
	}


    /// <summary>
    /// Holds one parsed argument string, either a variable name or a typed constant.
    /// </summary>
    internal class ExpArg
    {
        public ExpArg(string path)
        {
            // A null or empty path leaves IsVariable false and Value null.
            if (!string.IsNullOrEmpty(path))
            {
                if (path.StartsWith("var:"))
                {
                    this.IsVariable = true;
                    this.Value = path.Substring(4);
                    return;
                }

                int colon = path.IndexOf(":");
                // A path with no colon, or with the colon first (such as "5" or ":5"), is
                // rejected.
                if (colon <= 0)
                {
                    throw new InvalidOperationException("Invalid constant path '" + path + "'");
                }

                // constant
                object val = null;
                // A path ending at the colon, such as "Integer:", leaves Value null and does not
                // set ConstantType.
                if (colon + 1 < path.Length)
                {
                    string type = path.Substring(0, colon);
                    string value = path.Substring(colon + 1);
                    // The prefix must name a CrmType member. Enum.Parse is case-sensitive here and
                    // throws ArgumentException for an unknown name.
                    this.ConstantType = (CrmType)Enum.Parse(typeof(CrmType), type);

                    switch (this.ConstantType)
                    {
                        case CrmType.Boolean:
                            // The forms "0", "1", "false" and "true" are handled directly.
                            // Anything else goes to the Boolean conversion, which accepts "True"
                            // and "False" in any case and throws FormatException otherwise.
                            if (value.Equals("0") || value.Equals("false"))
                            {
                                val = false;
                            }
                            else if (value.Equals("1") || value.Equals("true"))
                            {
                                val = true;
                            }
                            else
                            {
                                val = Convert.ChangeType(value, typeof(bool), System.Globalization.CultureInfo.InvariantCulture);
                            }
                            break;

                        case CrmType.Double:
                            val = Convert.ChangeType(value, typeof(double), System.Globalization.CultureInfo.InvariantCulture);
                            break;

                        case CrmType.Decimal:
                            val = Convert.ChangeType(value, typeof(decimal), System.Globalization.CultureInfo.InvariantCulture);
                            break;

                        case CrmType.DateTime:
                            DateTime date = (DateTime)Convert.ChangeType(value, typeof(DateTime), System.Globalization.CultureInfo.InvariantCulture);
                            // ToLocalTime treats a parsed time without a kind as UTC before
                            // shifting it to local time.
                            val = date.ToLocalTime();
                            break;

                        case CrmType.UniqueIdentifier:
                            val = new Guid(value);
                            break;

                        case CrmType.Picklist:
                            // The literal "null" marks an unset picklist, so Value stays null.
                            if (value != "null")
                            {
                                val = Convert.ChangeType(value, typeof(int), System.Globalization.CultureInfo.InvariantCulture);
                            }
                            break;

                        case CrmType.Integer:
                        case CrmType.State:
                        case CrmType.Status:
                            val = Convert.ChangeType(value, typeof(int), System.Globalization.CultureInfo.InvariantCulture);
                            break;

                        case CrmType.String:
                        case CrmType.Money:
                        case CrmType.AliasedValue:
                            // Money constants stay as text, not numbers.
                            val = Convert.ChangeType(value, typeof(string), System.Globalization.CultureInfo.InvariantCulture);
                            break;

                        case CrmType.Entity:
                        case CrmType.Customer:
                        case CrmType.Owner:
                            val = Reference.ParseText(value);
                            if (val == null)
                            {
                                // Reference.ParseText signals bad text by returning null, which
                                // becomes an exception here.
                                throw new InvalidOperationException("Invalid reference format '" + value + "'");
                            }
                            break;

                        case CrmType.MultiSelectPicklist:
                            // "1;3;5" becomes an int array {1, 3, 5}. An empty segment, as in
                            // "1;;3", makes int.Parse throw.
                            val = value.Split(';').Select(s => int.Parse(s, System.Globalization.NumberFormatInfo.InvariantInfo)).ToArray();
                            break;

                        default:
                            // Any CrmType not listed above cannot be a constant.
                            throw new InvalidOperationException("Unsupported constant type '" + this.ConstantType + "'");
                    }
                }

                // Reached for every constant type, including the null-valued picklist case.
                this.Value = val;
            }
        }

        public bool IsVariable { get; private set; }
        public object Value { get; private set; }
        public CrmType ConstantType { get; private set; }
    }
}
