/*
 * Opens the edit form of a recurrence rule and, each time that rule is saved while the form is
 * open, walks the rule day by day to create dated child records of an agreement job, skipping days
 * that already have one. Show subscribes a DynamicEntity.Modified handler and unsubscribes it when
 * the form closes. CreateDates takes the child entity, its date field and its parent lookup from
 * the semicolon-separated config, in that order.
 */
using System;
using System.Collections.Generic;
using MobileCrm.Data;
using MobileCrm.Data.Exchange;
using MobileCrm.Data.FetchXml;
using MobileCrm.UI;
using Renvaren.UI;

namespace MobileCrm.Controllers.Field
{
	/// <summary>
	/// Opens the form of a record's recurrence rule (a new one related to the record when there is none) and,
	/// once the rule is saved, creates the dated child records it yields within the given range.
	/// </summary>
	public static class RecurrenceFormController
	{
		/// <summary>
		/// config: "child entity;date field;parent lookup" of the records to create.
		/// </summary>
		public static void Show(IReference recurrence, AgreementJob job, DateTime? from, DateTime? to, IForm parent, string config)
		{
			var rule = recurrence as DynamicEntity;
			if (rule == null)
			{
				rule = DynamicRepository.GetInstance("renvaren_recurrence", typeof(Recurrence)).CreateNewInstance();
				rule.TrySetValue("renvaren_relatedid", job);
				rule.TrySetValue("patternstartdate", from);
				rule.TrySetValue("patternenddate", to);
			}
			// The handler matches the saved rule by id, so saves of other records are ignored. It
			// runs on every save while the form is open; the existing-date check keeps a second
			// save from creating the same dates twice.
			EventHandler<EntityModifiedEventArgs> saved = (s, e) =>
			{
				var savedRule = e.Entity as DynamicEntity;
				if (e.Operation != EntityOperation.Deleted && savedRule != null && savedRule.Id == rule.Id)
					CreateDates(savedRule, job, from, to, config.Split(';'));
			};
			DynamicEntity.Modified += saved;
			var form = FormManager.Instance.ShowEditDialog(rule, null, null, parent);
			// When no form opens, the handler is removed at once so that it does not stay
			// subscribed.
			if (form != null)
				form.Form.FormClosed += (s, e) => DynamicEntity.Modified -= saved;
			else
				DynamicEntity.Modified -= saved;
		}

		static void CreateDates(DynamicEntity rule, AgreementJob job, DateTime? from, DateTime? to, string[] config)
		{
			var patternType = rule.TryGetValue<int?>("recurrencepatterntype");
			var patternStart = (rule.TryGetValue<DateTime?>("patternstartdate") ?? from ?? DateTime.Today).Date;
			var last = rule.TryGetValue<DateTime?>("patternenddate") ?? to;
			// The rule's end is clipped to the requested range, so a pattern ending Dec 31 with to
			// = Dec 15 stops at Dec 15.
			if (to != null && last > to)
				last = to;
			if (patternType == null || last == null)
				return;

			var repository = DynamicRepository.GetInstance(config[0]);
			var fetch = repository.Fetch.Clone();
			fetch.Entity.Filter.Where(config[2], job.Id);
			// Existing dates are compared as local calendar days because new dates are saved as
			// local midnight converted to UTC.
			var existing = new HashSet<DateTime>();
			foreach (var date in DynamicRepository.ExecuteFetch(fetch))
			{
				var value = date.TryGetValue<DateTime?>(config[1]);
				if (value != null)
					existing.Add(value.Value.ToLocalTime().Date);
			}

			var expander = new ExchangeRecurrence(repository, rule);
			// The walk starts at the later of from and the pattern start, while patternStart stays
			// the anchor that Matches measures the pattern from.
			var day = from != null && from.Value.Date > patternStart ? from.Value.Date : patternStart;
			for (; day <= last.Value.Date; day = day.AddDays(1))
			{
				if (existing.Contains(day) || !expander.Matches(patternType.Value, patternStart, day))
					continue;
				var jobDate = repository.CreateNewInstance();
				jobDate.TrySetValue(config[1], DateTime.SpecifyKind(day, DateTimeKind.Local).ToUniversalTime());
				jobDate.TrySetValue(config[2], job);
				jobDate.Save();
			}
		}
	}
}
