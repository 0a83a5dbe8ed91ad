/*
 * Extends a questionnaire record's context so bindings can name its questions directly. The
 * constructor loads every question of the questionnaire at once, in pages of 500, through the
 * provider's request path. Lookups then check question names before the record's own attributes.
 */
using System.Collections.Generic;
using System.Linq;
using Renvaren.Data;
using Renvaren.Report;
using MobileCrm.Data;
using MobileCrm.Data.FetchXml;
using MobileCrm.Data.Online;
using MobileCrm.UI.Questionnaire;

namespace MobileCrm.UI.Report
{
	class QuestionnaireContext : EntityDataContext
	{
		List<Question> m_questions;

		public QuestionnaireContext(CrmDataProvider provider, DynamicEntity entity) : base(entity)
		{
			m_questions = new List<Question>();
			var fetch = new Fetch("renvaren_question");
			fetch.Entity.AddAttributes();
			fetch.Entity.Filter.Where("renvaren_questionnaireid", entity.Id);
			var repo = new DynamicRepository(fetch, typeof(Question), false);
			using (var request = new LoadRequest())
			{
				request.HasMoreRecords = true;
				request.Repository = repo;
				request.PageSize = 500;
				while (request.HasMoreRecords)
				{
					// Uses the provider's service or queue, so the questions come from the same
					// source and online mode as the report data.
					provider.ExecuteRequest(request);
					IListExtensions.AddRange(m_questions, request.Result);
					request.Result.Clear();
				}
			}
		}

		public override object GetValue(string binding, bool asText, string format, out object rawValue)
		{
			// When question names repeat, the first loaded question wins.
			var q = m_questions.FirstOrDefault(x => x.PrimaryName == binding);
			if (q != null)
				return QuestionContext.GetValueFromEntity(q, asText, format, out rawValue);
			return base.GetValue(binding, asText, format, out rawValue);
		}

		public override CrmType GetValueType(string binding)
		{
			var q = m_questions.FirstOrDefault(x => x.PrimaryName == binding);
			if (q != null)
				return q.Type;
			return base.GetValueType(binding);
		}
	}
}
