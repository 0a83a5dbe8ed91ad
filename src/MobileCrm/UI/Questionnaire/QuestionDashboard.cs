/*
 * Builds a modal dashboard of answer statistics for all questionnaires created from one template,
 * optionally limited to a creation date range. FetchAggregates runs a chain of asynchronous
 * fetches in a fixed order: per-answer counts, numeric average/min/max, image rows, then per-owner
 * counts and per-month counts. Each fetch is started from the success callback of the one before
 * it, and an error stops the chain. A dictionary of QuestionStatistics keyed by question name is
 * passed along the chain and filled in step by step. The owner and month series are stored in two
 * instance fields that BuildDashboard reads, so the dashboard is built only after both of those
 * fetches finish. Each dashboard cell is a flip view that pairs a chart with a list of the same
 * series.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using Renvaren.UI;

using MobileCrm.Data;
using MobileCrm.Data.FetchXml;
using Filter = MobileCrm.Data.FetchXml.Filter;
using Attribute = MobileCrm.Data.FetchXml.Attribute;


namespace MobileCrm.UI.Questionnaire
{
	public sealed class QuestionDashboard
	{
		#region Members

		/// <summary>
		/// Supplies the entity and property names that are baked into the image query below.
		/// </summary>
		readonly AttachmentModel _attachmentModel;
		/// <summary>
		/// Image query for image cells. The braced placeholders name the two fields that
		/// BuildImageList sets on each row entity.
		/// </summary>
		readonly string _imageQuery;

		/// <summary>
		/// Filled by CalculateUserAggregate and CalculateDateAggregate, and read by BuildDashboard
		/// as the fixed "Users" and "Time Line" cells.
		/// </summary>
		List<SeriesElement> m_userSeries;
		List<SeriesElement> m_dateSeries;

		/// <summary>
		/// List template deserialized by BuildAnswerCountList. It refers to the styles
		/// primary_vert_center and primary_right_vert_center, which must already exist when it is
		/// applied, and to the Key and Value members of SeriesElement.
		/// </summary>
		const string TemplateConfig = "V1\r\nT;;320;48;320;48\r\nS;Key;0;primary_vert_center;4;4;250;40;13\r\nS;Value;0;primary_right_vert_center;254;4;60;40;9\r\n";

		/// <summary>
		/// Image list template used by BuildImageList. It refers to the question_note_image style,
		/// which is created before this template is applied.
		/// </summary>
		const string ImageTemplateConfig = "V1\r\nT;;80;80;320;48\r\nI;Key;1;question_note_image;0;0;80;80;13\r\n";

		#endregion

		public QuestionDashboard()
		{
			_attachmentModel = Metadata.Models.GetAttachmentModel(null, true);
			_imageQuery = _attachmentModel.EntityName + ";" + _attachmentModel.BinaryContentPropertyName + ";" + _attachmentModel.DisplayName + ";{renvaren_name};" +
				_attachmentModel.ParentPropertyName + ";{renvaren_questionnaireid}|Home.contact.png";
		}

		/// <summary>
		/// Starts the fetch chain for questionnaire q and shows the dashboard only if every step
		/// succeeds. If a load ends without completing, the chain stops, and an error message
		/// appears only when an exception was supplied.
		/// </summary>
		public void FetchAggregates(Questionnaire q, DateTime? from, DateTime? to, Renvaren.UI.IForm parent)
		{
			var templateId = q.Template;
			
			var fetch = new Fetch("renvaren_question");
			var entity = fetch.Entity;
			// Inner link to the parent questionnaire. The template and date filter is placed on
			// the link, so only answers from matching questionnaires are counted.
			var le = entity.AddLink("renvaren_questionnaire", "renvaren_questionnaireid", "renvaren_questionnaireid", "inner");
			setupQuestionnaireFetchFilter(le, templateId, from, to);

			fetch.IsAggregate = true;
			// Separator rows carry no answer and are left out of all groups.
			entity.Filter.Where("renvaren_isseparator", 0);
			Attribute attr = entity.AddAttribute("renvaren_name", false);
			attr.Alias = "qname";
			attr.GroupBy = true;

			// Cloned while it still groups by question name only. fetch2 therefore yields one row
			// per question, whereas fetch is extended below to group by name and value. Moving
			// this line after the value grouping would split the numeric aggregates per distinct
			// value.
			var fetch2 = fetch.Clone();

			attr = entity.AddAttribute("renvaren_value", false);
			attr.Alias = "qvalue";
			attr.GroupBy = true;
			attr = entity.AddAttribute("renvaren_questionid", false);
			attr.Alias = "cnt";
			// Counts question rows within each (name, value) group. The alias "cnt" is what
			// CalculatePerAnswerAggregate reads.
			attr.Aggregate = "count";

			// Captured now for use in the asynchronous callback below.
			var questions = q.Questions;

			var dynRepo = new DynamicRepository(fetch);
			dynRepo.LoadList(Configuration.Instance.IsOnline, (list, exception, completed) =>
				{
					if (!completed)
					{
						if (exception != null)
							parent.SayError(exception);
						return false;
					}

					var stats = new Dictionary<string, QuestionStatistics>();
					CalculatePerAnswerAggregate(stats, list);
					// Labels are resolved here, while the statistics still hold only the raw value
					// groups from this fetch. The later steps add numeric and image data without
					// relabeling.
					ConvertValuesToLabels(stats, questions);

					var fe = fetch2.Entity;
					// Numeric aggregates only make sense for the three numeric question kinds, so
					// fetch2 is limited to them.
					fe.Filter.In("renvaren_kind", new object[] { 
						(int)CrmQuestionKind.Decimal, 
						(int)CrmQuestionKind.Double,
						(int)CrmQuestionKind.Integer });
					// Each aggregate is aliased by its own function name, and
					// CalculateNumericAgregates looks up exactly these aliases.
					foreach (var s in new List<string> { "avg", "min", "max" })
					{
						attr = new Attribute { Name = "renvaren_rawnumericvalue", Aggregate = s, Alias = s };
						fe.Attributes.Add(attr);
					}

					var dynRepo2 = new DynamicRepository(fetch2);
					dynRepo2.LoadList(Configuration.Instance.IsOnline, (list2, exception2, completed2) =>
						{
							if (!completed2)
							{
								if (exception2 != null)
									parent.SayError(exception2);
								return false;
							}

							CalculateNumericAgregates(stats, list2);

							// Order of the chain: image rows, then owners, then months, then the
							// dashboard. Any step reporting an exception shows it and ends the
							// chain.
							CalculateImageAggregate(stats, templateId, from, to, parent, imgEx =>
								{
									if (imgEx != null)
									{
										parent.SayError(imgEx);
										return;
									}

									CalculateUserAggregate(templateId, from, to, parent, ex =>
										{
											if (ex != null)
											{
												parent.SayError(ex);
												return;
											}

											CalculateDateAggregate(templateId, from, to, parent, ex2 =>
												{
													if (ex2 != null)
													{
														parent.SayError(ex2);
														return;
													}
													BuildDashboard(stats);
												});
										});
								});
							return false;
						},
					()=> parent.ShowLocalizedWait("Msg.Loading"));
					return false;
				}, 
			()=> parent.ShowLocalizedWait("Msg.Loading"));
		}

		/// <summary>
		/// Counts matching questionnaires per owner and stores the result in m_userSeries. If the
		/// load does not complete and no exception is given, continueWith is never called and the
		/// chain stops there.
		/// </summary>
		void CalculateUserAggregate(IReference templateId, DateTime? from, DateTime? to, Renvaren.UI.IForm parent, Action<Exception> continueWith)
		{
			var fetch = new Fetch("renvaren_questionnaire" ){IsAggregate = true};
			setupQuestionnaireFetchFilter(fetch.Entity, templateId, from, to);

			var fe = fetch.Entity;
			var attr = fe.AddAttribute("renvaren_questionnaireid", false);
			attr.Aggregate = "count";
			attr.Alias = "cnt";
			attr = fe.AddAttribute("ownerid", false);
			attr.Alias = "qowner";
			attr.GroupBy = true;

			var dynamicRepository = new DynamicRepository(fetch);
			dynamicRepository.LoadList(Configuration.Instance.IsOnline, (list, exception, completed) =>
			{
				if (!completed)
				{
					if (exception != null)
						continueWith(exception);
					return false;
				}

				// Replaced on every run, so no series carries over from an earlier dashboard.
				m_userSeries = new List<SeriesElement>();
				foreach (var element in list)
				{
					object owner, count;

					if (element.TryGetValue("qowner", out owner) && element.TryGetValue("cnt", out count))
					{
						// Key is the owner's text, or empty when the owner is null. The owner
						// object itself is kept as the raw key.
						var newSeriesElement = new SeriesElement(owner == null ? string.Empty : owner.ToString(), count, owner);
						m_userSeries.Add(newSeriesElement);
					}
				}
				continueWith(null);
				return false;
			},() => parent.ShowLocalizedWait("Msg.Loading"));
		}

		/// <summary>
		/// Counts matching questionnaires per creation year and month and stores the result in
		/// m_dateSeries.
		/// </summary>
		void CalculateDateAggregate(IReference templateId, DateTime? from, DateTime? to, IForm parent, Action<Exception> continueWith)
		{
			var fetch = new Fetch("renvaren_questionnaire") { IsAggregate = true };
			setupQuestionnaireFetchFilter(fetch.Entity, templateId, from, to);

			var fe = fetch.Entity;
			var attr = fe.AddAttribute("renvaren_questionnaireid", false);
			attr.Aggregate = "count";
			attr.Alias = "cnt";
			fe.Attributes.Add(new Attribute { Name = "createdon", Alias = "year", DateGrouping = "year", GroupBy = true });
			fe.Attributes.Add(new Attribute { Name = "createdon", Alias = "month", DateGrouping = "month", GroupBy = true });
			fe.Orders = new List<Order>();
			// Ordering by year and then by month keeps the time line in chronological order.
			fe.Orders.Add(new Order { Alias = "year"});
			fe.Orders.Add(new Order { Alias = "month" });

			var dynamicRepository = new DynamicRepository(fetch);
			dynamicRepository.LoadList(Configuration.Instance.IsOnline, (list, exception, completed) =>
				{
					if (!completed)
					{
						if (exception != null)
							continueWith(exception);
						return false;
					}

					m_dateSeries = new List<SeriesElement>();
					foreach (var element in list)
					{
						object year, month, count;

						if (element.TryGetValue("year", out year) && element.TryGetValue("month", out month) && element.TryGetValue("cnt", out count))
						{
							// The label is the month name from ParseMonth followed by the year.
							// The raw key joins year and month with a dot.
							var newSeriesElement = new SeriesElement(DynamicEntityChart.ParseMonth(month.ToString()) + " " + year, count, year + "." + month);
							m_dateSeries.Add(newSeriesElement);
						}
					}
					continueWith(null);

					return false;
				},()  => parent.ShowLocalizedWait("Msg.Loading"));
		}

		/// <summary>
		/// Adds one element per answered image question to that question's existing statistics. The
		/// element has count 1 and carries the questionnaire id as its raw key, which
		/// BuildImageList later turns into image rows. Names not already in stats are ignored.
		/// </summary>
		static void CalculateImageAggregate(Dictionary<string, QuestionStatistics> stats, IReference templateId, 
			DateTime? from, DateTime? to, IForm parent, Action<Exception> continueWith)
		{
			var fetch = new Fetch("renvaren_question");
			var fe = fetch.Entity;
			var le = fe.AddLink("renvaren_questionnaire", "renvaren_questionnaireid", "renvaren_questionnaireid", "inner");
			setupQuestionnaireFetchFilter(le, templateId, from, to);
			fe.Filter.Where("renvaren_isseparator", 0);
			// Plain row fetch rather than an aggregate, because each questionnaire id is needed
			// individually.
			fe.Filter.Where("renvaren_kind", "eq", (int)CrmQuestionKind.Image);
			fe.AddAttribute("renvaren_name", false);
			fe.AddAttribute("renvaren_questionnaireid", false);

			var dynamicRepository = new DynamicRepository(fetch);
			dynamicRepository.LoadList(Configuration.Instance.IsOnline, (list, exception, completed) =>
				{
					if (!completed)
					{
						if (exception != null)
							continueWith(exception);
						return false;
					}

					foreach (var element in list)
					{
						object qname, qnaireId;
						if (element.TryGetValue("renvaren_name", out qname) && element.TryGetValue("renvaren_questionnaireid", out qnaireId))
						{
							var qn = (string)qname;
							QuestionStatistics stat;
							if (stats.TryGetValue(qn, out stat))
							{
								stat.TotalCount++;
								stat.AnswerCounts.Add(new SeriesElement(qnaireId.ToString(), 1, qnaireId));
							}
						}
					}

					continueWith(null);

					return false;
				},()  => parent.ShowLocalizedWait("Msg.Loading"));
		}

		/// <summary>
		/// Applies the shared questionnaire filter to either the questionnaire entity itself or a
		/// link to it. A template is required. Each date bound is inclusive and is added only when
		/// given.
		/// </summary>
		static void setupQuestionnaireFetchFilter(MobileCrm.Data.FetchXml.Entity fe, IReference templateId, DateTime? from, DateTime? to)
		{
			var filter = fe.Filter;
			filter.Where("renvaren_templateid", templateId.Id);
			if (from != null) filter.Where("createdon", "on-or-after", from.Value);
			if (to != null) filter.Where("createdon", "on-or-before", to.Value);
		}

		/// <summary>
		/// Each row is one (name, value) group, so TotalCount counts distinct values, not answers.
		/// Example: rows (Q1,"a",3) and (Q1,"b",2) give TotalCount 2 and AnswerCounts [a:3, b:2].
		/// Rows missing any of the three aliases are skipped.
		/// </summary>
		void CalculatePerAnswerAggregate(Dictionary<string, QuestionStatistics> stats, List<DynamicEntity> list)
		{
			foreach (var element in list)
			{
				object qname, qvalue, cnt;
				if (element.TryGetValue("qname", out qname) && element.TryGetValue("qvalue", out qvalue) && element.TryGetValue("cnt", out cnt))
				{
					var qn = (string)qname;
					QuestionStatistics stat;
					if (!stats.TryGetValue(qn, out stat))
						stats[qn] = stat = new QuestionStatistics(qn);
					stat.TotalCount++;
					stat.AnswerCounts.Add(new SeriesElement((string)qvalue, cnt, null));
				}
			}
		}

		/// <summary>
		/// Expects one row per question name from fetch2. It marks the statistic numeric and stores
		/// the average, minimum and maximum as doubles.
		/// </summary>
		void CalculateNumericAgregates(Dictionary<string, QuestionStatistics> stats, List<DynamicEntity> list)
		{
			foreach (var element in list)
			{
				object qname, avg, min, max;
				if (element.TryGetValue("qname", out qname) && 
					element.TryGetValue("avg", out avg) && 
					element.TryGetValue("min", out min) && 
					element.TryGetValue("max", out max))
				{
					var qn = (string)qname;
					QuestionStatistics stat;
					if (!stats.TryGetValue(qn, out stat))
						stats[qn] = stat = new QuestionStatistics(qn);
					stat.IsNumeric = true;
					stat.Average = Convert.ToDouble(avg);
					stat.Minimum = Convert.ToDouble(min);
					stat.Maximum = Convert.ToDouble(max);
				}
			}
		}

		/// <summary>
		/// Turns the raw stored values in each statistic into display labels and fills in metadata
		/// from the matching question definition. Statistics with no matching question are left
		/// unchanged.
		/// </summary>
		void ConvertValuesToLabels(Dictionary<string, QuestionStatistics> stats, DynamicEntityCollection questions)
		{
			foreach (var stat in stats.Values)
			{
				var origName = stat.Name;
				int duplicateIndex;
				// Separates a duplicated-group suffix from the name. duplicateIndex is the copy
				// number, and 0 means no duplicate.
				string baseName = QuestionBuilder.StripDuplicateGroupName(origName, out duplicateIndex);
				var question = (Question)questions.FirstOrDefault(x => ((Question)x).Name == baseName);
				if (question == null)
				{
					// If the base name has no definition, the first duplicate's name is tried
					// instead.
					baseName = QuestionBuilder.DuplicateName(baseName, 1);
					question = (Question)questions.FirstOrDefault(x => ((Question)x).Name == baseName);
				}

				if (question != null)
				{
					var q = question;
					// The work is done on a new Question filled by Copy. Because of this, the
					// SerializedValue assignments below go to that instance, not to the
					// collection's item.
					question = new Question();
					question.Copy(q);
					string label = question.Name;
					if (!string.IsNullOrEmpty(question.Label))
						label = Workflow.Engine.GetRuleLocalizedText(question.Label);

					if (duplicateIndex > 0)
						label += "  " + duplicateIndex;

					int index = question.Index;
					var group = question.GroupId as QuestionGroup;
					if (group != null)
					{
						// Packs group, duplicate copy and question position into one sort key,
						// using 16777216 = 4096 × 4096. Example: group 2, copy 1, index 5 gives
						// 33554432 + 4096 + 5 = 33558533. The order stays correct while the copy
						// number and question index are below 4096.
						index = group.Index * 16777216 + duplicateIndex * 4096 + index;
					}

					stat.QuestionMaximum = question.Maximum;
					stat.QuestionMinimum = question.Minimum;
					stat.Description = question.Description;
					stat.Label = label;
					stat.Index = index;
					stat.Type = question.Type;
					stat.Format = question.Format;

					var qtype = question.Type;
					var counts = stat.AnswerCounts;
					// Captured before padding, so the relabel loop below walks only the rows that
					// came from the fetch. If SplitMultiSelectAnswers replaced the list, both are
					// taken again from the new list.
					int count = counts.Count;
					// split to individual answers
					if (qtype == CrmType.String && 
						(question.Format == CrmDisplayFormat.MultiSelectPicklist || 
						question.Format == CrmDisplayFormat.MultiSelectCombo))
					{
						// Multi-select answers are stored as joined values. After splitting, each
						// option gets its own row, and count is taken again from the new list.
						SplitMultiSelectAnswers(stat);
						counts = stat.AnswerCounts;
						count = counts.Count;
					}

					// add anwers which are not in results yet
					if ((qtype == CrmType.String && MetaProperty.IsStringListFormat(question.Format)) ||
						(qtype == CrmType.Boolean) || qtype == CrmType.State || qtype == CrmType.Picklist)
					{
						// Boolean questions get an extra item list for their two values.
						string extra = qtype == CrmType.Boolean ? "0;@Setup.Off;1;@Setup.On" : null;
						var result = QuestionBuilder.CreatePropertyComboItems(question, false,
											extra, qtype != CrmType.String);

						var ids = new HashSet<object>();
						for (int i = 0; i < counts.Count; i++)
						{
							var item = counts[i];
							var kvpVal = item.Key;
							question.SerializedValue = kvpVal;

							var value = question.Value;
							// Booleans are turned into 1 and 0 so they compare equal to the combo
							// item values.
							if (true.Equals(value)) value = 1;
							else if (false.Equals(value)) value = 0;
							ids.Add(value);
						}

						// Options that nobody chose are appended with count 0. They come after
						// count, so the relabel loop below skips them and keeps their item keys as
						// they are.
						foreach (var kvp in result)
						{
							if (!ids.Contains(kvp.Value))
							{
								counts.Add(new SeriesElement(kvp.Key, 0, null));
							}
						}
					}

					// get labels from pickup
					for (int i = 0; i < count; i++)
					{
						var kvp = counts[i];
						var kvpVal = kvp.Key;
						question.SerializedValue = kvpVal;
						var valueLabel = question.FormattedValue + "" ?? "";
						// An empty formatted value is shown as the localized "none" text.
						if (string.IsNullOrEmpty(valueLabel))
							valueLabel = Localization.Get("Chart.None");
						counts[i].Key = valueLabel;
					}

					// sort by value descending
					counts.Sort((a, b) => b.Value.CompareTo(a.Value));
				}
			}
		}

		/// <summary>
		/// Splits each joined multi-select key on ';' and adds the group's count to every part.
		/// Example: "a;b":3 and "b":2 give a:3 and b:5. Empty keys are dropped. Raw keys are not
		/// carried over.
		/// </summary>
		static void SplitMultiSelectAnswers(QuestionStatistics stat)
		{
			var charsToTrim = new [] { ';' };
			var perAnswerCounts = new Dictionary<string, SeriesElement>();
			foreach (var kvp in stat.AnswerCounts)
			{
				string value = kvp.Key;
				if (string.IsNullOrEmpty(value)) continue;
				var splitValues = value.Split(charsToTrim);
				foreach (var c in splitValues)
				{
					SeriesElement c2;
					if (perAnswerCounts.TryGetValue(c, out c2))
					{
						c2.Value += kvp.Value;
					}
					else
					{
						perAnswerCounts[c] = new SeriesElement(c, kvp.Value, null);
					}
				}
			}
			// replace original results with split-and-recounted values
			stat.AnswerCounts = perAnswerCounts.Values.ToList();
		}

		/// <summary>
		/// Builds and shows the modal dashboard. The user and date series must already be filled.
		/// </summary>
		void BuildDashboard(Dictionary<string, QuestionStatistics> stats)
		{
			var form = FormFactory.Create();
			form.IsWideModal = true;
			form.CanMaximize = true;

			// The form disposes itself when closed, so each call creates a fresh one.
			form.FormClosed += (a, b) => ((IForm)a).Dispose();
			form.Caption = Localization.Get("Dashboard");
			var mainView = form.AddView<IFlexiGridView>(null, null);
			mainView.IsFlexible = true;
			mainView.MaxColumns = 4;
			mainView.MinColumnWidth = 500;

			// Shared grid position. AddComponent advances it, so cells are placed one after
			// another.
			var index = 0;

			foreach (var name in new List<string> { "Users", "Time Line" })
			{
				// index is 0 only for the first cell, "Users", and has been advanced to 1 for
				// "Time Line".
				var series = index == 0 ? m_userSeries : m_dateSeries;
				var document = BuildAnswerCountChart(form, name, name, null, series);
				var listView = BuildAnswerCountList(form, name, name, series);
				AddComponent(form, mainView, name, name, document, listView, false, ref index);
			}

			// Cells follow the packed Index from ConvertValuesToLabels, so questions appear in
			// group, copy and position order.
			foreach (var stat in stats.Values.OrderBy(s => s.Index).ToList())
			{
				bool showList = false;
				if (stat.Type == CrmType.String &&
					!MetaProperty.IsStringListFormat(stat.Format))
				{
					showList = true;
				}
				// With more than 20 answers the list is shown first instead of the chart.
				if (stat.AnswerCounts.Count > 20)
				{
					showList = true;
				}

				IDocumentView document;
				if (stat.IsNumeric)
					document = BuildNumericGaugeChart(form, stat);
				else
					document = BuildAnswerCountChart(form, stat.Name, stat.Label, stat.Description, stat.AnswerCounts);

				IListView list;
				if (stat.Type == CrmType.Image)
				{
					list = BuildImageList(form, stat.Name, stat.Label, stat.AnswerCounts);
					// Image questions always open on the list, because their chart only shows
					// per-questionnaire counts of 1.
					showList = true;
				}
				else
				{
					list = BuildAnswerCountList(form, stat.Name, stat.Label, stat.AnswerCounts);
				}

				AddComponent(form, mainView, stat.Name, stat.Label, document, list, showList, ref index);
			}

			form.EndCreate();
			form.ShowModal();
		}

		/// <summary>
		/// Wraps a chart (view 0) and a list (view 1) in a flip view, inserts it at the current
		/// grid position and advances that position. It then sets up the flip command's initial
		/// caption.
		/// </summary>
		static void AddComponent(IForm form, IFlexiGridView grid, string name, string label, IDocumentView docView, IListView listView, bool showList, ref int index)
		{
			var flipView = (IFlipView)form.CreateView(typeof(IFlipView), name, label);

			flipView.InsertView(0, docView);
			flipView.InsertView(1, listView);
			if (showList) flipView.SelectedViewIndex = 1;

			grid.InsertAt(index++, flipView, 2, false, new GridUnit(300, GridUnitKind.Pixels));

			FlipViewCommand(grid, flipView, false);
		}

		/// <summary>
		/// When executed, switches between the two views. In every case it re-registers the command
		/// with a caption that names the view it would switch to: FlipList while the chart is
		/// shown, FlipChart while the list is shown. The command calls this method again, so the
		/// caption keeps in step after each flip.
		/// </summary>
		static void FlipViewCommand(IFlexiGridView gridView, IFlipView flipView, bool execute)
		{
			if (execute)
			{
				var index = (flipView.SelectedViewIndex + 1) % 2;
				flipView.SelectView(index, true);
			}

			var caption = "FlipList";
			if (flipView.SelectedViewIndex == 1)
				caption = "FlipChart";
			var cmd = Command.Create(flipView, caption, (f) => FlipViewCommand(gridView, f, true));
			gridView.UpdateCommands(flipView, cmd, null);
		}

		/// <summary>
		/// Shows a series as a Key/Value list. The two derived styles are added once to the shared
		/// ListStyles by cloning "primary", which must exist.
		/// </summary>
		IListView BuildAnswerCountList(IForm form, string name, string label, IList series)
		{
			var listView = (IFilterListView)form.CreateView(typeof(IFilterListView), name, label);
			listView.IsFilterVisible = false;

			var styles = ControllerFactory.Instance.ListStyles;
			if (!styles.ContainsKey("primary_vert_center"))
			{
				var ccs2 = styles["primary"].Clone();
				ccs2.Name = "primary_vert_center";
				ccs2.VerticalAlignment = ContentAlignment.Center;
				styles.Add(ccs2.Name, ccs2);
			}
			if (!styles.ContainsKey("primary_right_vert_center"))
			{
				var ccs2 = styles["primary"].Clone();
				ccs2.Name = "primary_right_vert_center";
				ccs2.VerticalAlignment = ContentAlignment.Center;
				ccs2.HorizontalAlignment = ContentAlignment.Far;
				styles.Add(ccs2.Name, ccs2);
			}
			var rows = ListTemplateManager.Deserialize(TemplateConfig, true);
			// Only the first deserialized template row is used.
			ListTemplateManager.SetTemplate(listView, ControllerFactory.Instance.ListStyles, rows[0], null);

			listView.DataSource = series;
			return listView;
		}

		/// <summary>
		/// Builds one row entity per series element that has a raw key. In practice these are the
		/// image rows added by CalculateImageAggregate, because the per-answer elements have none.
		/// Each row carries the question name and the questionnaire id that the image query
		/// placeholders name.
		/// </summary>
		IListView BuildImageList(IForm form, string name, string label, IList series)
		{
			var listView = (IFilterListView)form.CreateView(typeof(IFilterListView), name, label);
			listView.IsFilterVisible = false;
			// Up to 10 image cells per line.
			listView.MaxColumns = 10;

			var styles = ControllerFactory.Instance.ListStyles;
			if (!styles.ContainsKey("question_note_image"))
			{
				var ccs3 = styles["ImageCellStyle"].Clone();
				ccs3.Name = "question_note_image";
				ccs3.ImageQuery = _imageQuery;
				styles.Add(ccs3.Name, ccs3);
			}
			var rows = ListTemplateManager.Deserialize(ImageTemplateConfig, true);
			ListTemplateManager.SetTemplate(listView, ControllerFactory.Instance.ListStyles, rows[0], null);

			var dynRepo = new DynamicRepository("renvaren_question", null);
			var list = new List<DynamicEntity>();
			foreach (SeriesElement item in series)
			{
				if (item.RawKey != null)
				{
					var q = dynRepo.CreateNewInstance();
					q["renvaren_name"] = name;
					q["renvaren_questionnaireid"] = item.RawKey;
					list.Add(q);
				}
			}

			listView.DataSource = list;
			return listView;
		}

		/// <summary>
		/// Gauge for a numeric question, with the average as its target and its value. The minimum
		/// is the question's own minimum or else the observed minimum. The maximum is the
		/// question's own maximum or else 2 × observed max − minimum. Example: min 10 and max 40
		/// give 70, which puts the observed maximum in the middle of the scale.
		/// </summary>
		IDocumentView BuildNumericGaugeChart(IForm form, QuestionStatistics stat)
		{
			var document = (IDocumentView)form.CreateView(typeof(IDocumentView), stat.Name, stat.Label);
			var chartView = new DynamicEntityChart.HtmlChartView(document);
			if (!string.IsNullOrEmpty(stat.Description))
			{
				chartView.Caption = stat.Description.Trim();
			}
			chartView.Bindings = new[] { "Key", "Value" };
			chartView.Type = ChartType.Gauge;
			chartView.ValuePrecision = 0;
			// The settings are assumed to be gauge settings because the type was set to Gauge just
			// above.
			var settings = chartView.Settings as GaugeSettings;
			settings.DisableDrilldown = true;
			settings.MinValue = stat.QuestionMinimum ?? stat.Minimum;
			settings.TargetValue = stat.Average;
			settings.MaxValue = stat.QuestionMaximum != null ? stat.QuestionMaximum.Value : stat.Maximum * 2 - settings.MinValue;
			// The needle shows the average, as its label reads "Average".
			chartView.DataSource = new[] { new KeyValuePair<string, double>("Average", stat.Average) };
			chartView.Show();
			return document;
		}

		IDocumentView BuildAnswerCountChart(IForm form, string name, string label, string description, IList series)
		{
			var document = (IDocumentView)form.CreateView(typeof(IDocumentView), name, label);
			var chartView = new DynamicEntityChart.HtmlChartView(document);
			if (!string.IsNullOrEmpty(description))
			{
				chartView.Caption = description.Trim();
			}
			chartView.ValueAxisTitle = "Count";
			chartView.Bindings = new[] { "Key", "Value" };
			// Fewer than 5 entries gives a pie chart. Example: 4 answers give a pie, and 5 give a
			// horizontal bar chart.
			chartView.Type = series.Count < 5 ? ChartType.Pie : ChartType.BarHorizontal;
			chartView.ValuePrecision = 0;
			chartView.Settings.DisableDrilldown = true;
			// if type of chart or type of click of coordinators called, handle that event
			chartView.SeriesClick += SeriesClick;
			chartView.DataSource = series;
			chartView.Show();

			return document;
		}

		/// <summary>
		/// Handles only clicks on a data point that carry HTML chart details. It applies the chosen
		/// chart type, and for chart-type or coordinate clicks it reassigns the data source and
		/// shows the chart again with drilldown kept off.
		/// </summary>
		static void SeriesClick(object sender, ChartViewClickEventArgs e)
		{
			var chView = sender as DynamicEntityChart.HtmlChartView;
			if (e.DataPointIndex >= 0)
			{
				var coords = e as DynamicEntityChart.HtmlChartEventArgs;
				if (coords != null)
				{
					chView.Type = (ChartType) coords.TypeOfchart;
					if (coords.TypeOfClick == DynamicEntityChart.HtmlChartClick.TypeOfChart ||
						coords.TypeOfClick == DynamicEntityChart.HtmlChartClick.Coordinates)
					{
						chView.Settings.DisableDrilldown = true;
						// refresh the data source
						chView.DataSource = chView.DataSource;
						chView.Show();
					}
				}
			}
		}
	}

	/// <summary>
	/// One chart or list entry. Key is the label, which ConvertValuesToLabels may rewrite. Value is
	/// the count. RawKey keeps the underlying value when a step needs it.
	/// </summary>
	public class SeriesElement
	{
		public object RawKey;
		public string Key { get; set; }

		public double Value { get; set; }

		public SeriesElement(string key, object value, object rawValue = null)
		{
			Key = key;
			RawKey = rawValue;
			Value = Convert.ToDouble(value);
		}
	}

	/// <summary>
	/// Statistics for one question name, including duplicate suffixes, built up over the fetch
	/// chain. TotalCount counts value groups plus image rows, not answers.
	/// </summary>
	public class QuestionStatistics
	{
		public Guid Id { get; set; }
		public string Name { get; set; }
		public string Label { get; set; }
		public string Description { get; set; }
		public int Index { get; set; }
		public CrmType Type { get; set; }
		public CrmDisplayFormat Format { get; set; }

		public bool IsNumeric { get; set; }
		public List<SeriesElement> AnswerCounts { get; set; }
		public double TotalCount { get; set; }
		public double Average { get; set; }
		public double? QuestionMinimum { get; set; }
		public double? QuestionMaximum { get; set; }
		public double Minimum { get; set; }
		public double Maximum { get; set; }

		public QuestionStatistics(string name)
		{
			Name = name;
			AnswerCounts = new List<SeriesElement>();
		}
	}
}
