using System;
using System.Collections.Generic;
using System.Linq;
using MobileCrm.Data.FetchXml;

namespace MobileCrm.Data
{
	/// <summary>
	/// Checks a record against the published duplicate detection rules (duplicaterule, duplicaterulecondition)
	/// of its entity: a record that matches another one by all conditions of a rule is a duplicate.
	/// </summary>
	public class DuplicateRulesValidator
	{
		/// <summary>Whether the matching records are searched on the server (else in the local database).</summary>
		public static bool ValidateAgainstServer { get; set; }
		/// <summary>Whether the rules are loaded from the server (else from the local database).</summary>
		public static bool UseServerRules { get; set; }

		/// <summary>The failure: an Exception, or the message text naming the duplicate found.</summary>
		public object Error { get; private set; }

		DynamicEntity m_entity;
		Action<bool> m_completed;
		Func<IDisposable> m_pleaseWait;
		List<DynamicEntity> m_rules;
		List<DynamicEntity> m_conditions;
		int m_ruleIndex;

		/// <summary>Runs the check; completed gets false when a duplicate was found or the check failed (see Error).</summary>
		public void Execute(DynamicEntity entity, Action<bool> completed, Func<IDisposable> pleaseWait)
		{
			m_entity = entity;
			m_completed = completed;
			m_pleaseWait = pleaseWait;
			var fetch = new Fetch("duplicaterule");
			fetch.Entity.AddAttributes();
			fetch.Entity.Filter.Where("baseentityname", entity.EntityName);
			fetch.Entity.Filter.Where("statecode", 1); // active (published)
			Load(UseServerRules, fetch, rules =>
			{
				m_rules = rules;
				if (rules.Count == 0)
				{
					m_completed(true);
					return;
				}
				var condFetch = new Fetch("duplicaterulecondition");
				condFetch.Entity.AddAttributes();
				condFetch.Entity.Filter.Where("regardingobjectid", "in", rules.Select(r => (object)r.Id).ToList());
				Load(UseServerRules, condFetch, conds =>
				{
					m_conditions = conds;
					m_ruleIndex = 0;
					CheckNextRule();
				});
			});
		}

		void CheckNextRule()
		{
			while (m_ruleIndex < m_rules.Count)
			{
				var rule = m_rules[m_ruleIndex++];
				var fetch = CreateMatchFetch(rule);
				if (fetch == null)
					continue;
				Load(ValidateAgainstServer, fetch, matches =>
				{
					if (matches.Count > 0)
					{
						Error = string.Format("{0}: {1}", rule.TryGetValue<string>("name"), matches[0].Id);
						m_completed(false);
					}
					else
						CheckNextRule();
				});
				return;
			}
			m_completed(true);
		}

		/// <summary>The fetch of the other records that match the entity by every condition of the rule; null if a condition has no value to match.</summary>
		Fetch CreateMatchFetch(DynamicEntity rule)
		{
			string matchingEntity = rule.TryGetValue<string>("matchingentityname") ?? m_entity.EntityName;
			var fetch = new Fetch(matchingEntity) { Count = "1" };
			var filter = fetch.Entity.Filter;
			if (matchingEntity == m_entity.EntityName && !m_entity.IsNew)
				filter.Where(m_entity.Meta.PrimaryKeyName, "ne", m_entity.Id);
			if (rule.TryGetValue<bool?>("excludeinactiverecords") == true)
				filter.Where("statecode", 0);
			int count = 0;
			foreach (var cond in m_conditions.Where(c => (c.TryGetValue<IReference>("regardingobjectid")?.Id ?? Guid.Empty) == rule.Id))
			{
				object value = m_entity.TryGetValue<object>(cond.TryGetValue<string>("baseattributename"));
				if (value is IReference reference)
					value = reference.Id;
				string text = value as string;
				if (value == null || (text != null && text.Length == 0))
				{
					if (cond.TryGetValue<bool?>("ignoreblankvalues") == true)
						continue;
					return null;
				}
				string attribute = cond.TryGetValue<string>("matchingattributename") ?? cond.TryGetValue<string>("baseattributename");
				int param = cond.TryGetValue<int?>("operatorparam") ?? 0;
				int op = cond.TryGetValue<int?>("operatorcode") ?? 0;
				// 1 = same first characters, 2 = same last characters, else exact match.
				if (text != null && op == 1 && param > 0)
					filter.StartsWith(attribute, text.Substring(0, Math.Min(param, text.Length)));
				else if (text != null && op == 2 && param > 0)
					filter.EndsWith(attribute, text.Substring(Math.Max(0, text.Length - param)));
				else
					filter.Where(attribute, value);
				count++;
			}
			return count > 0 ? fetch : null;
		}

		void Load(bool online, Fetch fetch, Action<List<DynamicEntity>> next)
		{
			new DynamicRepository(fetch).LoadList(online, (entities, ex, done) =>
			{
				if (ex != null)
				{
					Error = ex;
					m_completed(false);
				}
				else // the first page is enough (a match fetch asks for one record; an entity has few rules)
					next(entities ?? new List<DynamicEntity>());
				return true;
			}, m_pleaseWait);
		}
	}
}
