using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MobileCrm.Data.WebService.Xrm;

namespace MobileCrm.Data.WebService.Salesforce
{
	/// <summary>
	/// Questionnaire lookups are stored as reference text "entity,id,name" (JSON answers use ';').
	/// On Salesforce the id part is the Salesforce id, locally it is the local Guid; these helpers
	/// turn one into the other through the IdMapper. Static members, reached through
	/// SalesforceService.LookupQuestionSyncProcessor too.
	/// </summary>
	public abstract class LookupQuestionSyncProcessor
	{
		private static readonly char[] Separators = { ',', ':', ';' };

		/// <summary>The reference text with the Salesforce id, or null when the record has none yet.</summary>
		public static string ToSalesforceReferenceText(IReference localRef, IdMapper idMapper)
		{
			if (localRef == null)
				return null;
			string sfId = idMapper.FindExternalId(localRef.Id);
			return sfId == null ? null : localRef.EntityName + "," + sfId + "," + localRef.PrimaryName;
		}

		/// <summary>The reference text with the local Guid; text without a Salesforce id comes back unchanged.</summary>
		public static string ToRenvarenReferenceText(string strRef, IdMapper idMapper)
		{
			if (string.IsNullOrEmpty(strRef))
				return strRef;
			int first = strRef.IndexOfAny(Separators);
			int second = first < 0 ? -1 : strRef.IndexOfAny(Separators, first + 1);
			if (second < 0)
				return strRef;
			string id = strRef.Substring(first + 1, second - first - 1);
			if (!SalesforcePropertyMetadata.IsValueSalesforceId(id))
				return strRef;
			string entityName = strRef.Substring(0, first);
			Guid localId = idMapper.FindRenvarenId(SalesforcePropertyMetadata.NormalizeSalesforceId(id), entityName);
			return entityName + strRef[first] + localId + strRef.Substring(second);
		}

		/// <summary>A lookup question's value (renvaren_value) gets the Salesforce id.</summary>
		public static void ChangeIdForSalesforce(XrmEntity question, IdMapper idMapper, Action<string, string> log)
		{
			ChangeReferenceText(question, "renvaren_value", idMapper, log);
		}

		/// <summary>The questionnaire's regarding record (renvaren_regardingid as text) gets the Salesforce id.</summary>
		public static void ChangeRegardingIdForSalesforce(XrmEntity questionnaire, IdMapper idMapper, Action<string, string> log)
		{
			ChangeReferenceText(questionnaire, "renvaren_regardingid", idMapper, log);
		}

		/// <summary>
		/// Lookup answers in the serialized answers JSON ("entity;id;name" values) get Salesforce ids.
		/// </summary>
		public static void ChangeIdsInJsonForSalesforce(XrmEntity questionnaire, IdMapper idMapper, Action<string, string> log)
		{
			if (!(questionnaire.TryGetValue<object>(SalesforceSchema.Questionnaire.Properties.SerializeAnswers) is string json) || !JsonFactory.TryParseAsDictionary(json, out var answers))
				return;
			if (ConvertGuidsToSalesforceIds(answers, idMapper, log))
			{
				var sb = new StringBuilder();
				JsonFactory.StringifyDictionary(sb, answers, new StringifyOptions(true, false, false));
				questionnaire[SalesforceSchema.Questionnaire.Properties.SerializeAnswers] = sb.ToString();
			}
		}

		private static void ChangeReferenceText(XrmEntity entity, string field, IdMapper idMapper, Action<string, string> log)
		{
			if (!entity.TryGetValue(field, out object value) || value == null)
				return;
			IReference reference = value as IReference ?? Reference.ParseText(value as string);
			if (reference == null)
				return;
			string sfText = ToSalesforceReferenceText(reference, idMapper);
			if (sfText != null)
				entity[field] = sfText;
			else
				log?.Invoke("WARN: {0}", "Record " + reference.EntityName + " " + reference.Id + " referenced by " + entity.LogicalName + "." + field + " has no Salesforce id yet.");
		}

		private static bool ConvertGuidsToSalesforceIds(IDictionary<string, object> json, IdMapper idMapper, Action<string, string> log)
		{
			bool changed = false;
			foreach (var kvp in json.ToList())
			{
				if (kvp.Value is IDictionary<string, object> nested)
				{
					if (nested.TryGetValue("v", out var v) && v is string s && ConvertText(ref s, idMapper))
					{
						nested["v"] = s;
						changed = true;
					}
					changed |= ConvertGuidsToSalesforceIds(nested, idMapper, log);
				}
				else if (kvp.Value is string text && ConvertText(ref text, idMapper))
				{
					json[kvp.Key] = text;
					changed = true;
				}
				else if (kvp.Value is object[] array)
				{
					foreach (var item in array.OfType<IDictionary<string, object>>())
						changed |= ConvertGuidsToSalesforceIds(item, idMapper, log);
				}
			}
			return changed;
		}

		private static bool ConvertText(ref string text, IdMapper idMapper)
		{
			var parts = text.Split(';');
			if (parts.Length < 2 || !Guid.TryParse(parts[1], out Guid id))
				return false;
			string sfId = idMapper.FindExternalId(id);
			if (sfId == null)
				return false;
			parts[1] = sfId;
			text = string.Join(";", parts);
			return true;
		}
	}
}
