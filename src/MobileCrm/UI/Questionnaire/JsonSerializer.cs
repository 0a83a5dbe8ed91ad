/*
 * Converts a questionnaire's answers and chosen properties to and from a JSON document tagged with
 * a version string. Serialize writes a "@q" header, a "@root" object for ungrouped questions, one
 * object per group keyed by group name, and arrays keyed by template name for repeatable groups.
 * Deserialize first rebuilds every group and question from the template questionnaire, then
 * applies the JSON onto them, cloning repeat groups as array entries require. Minimal mode carries
 * bare values, while full mode carries per-question objects with short keys filtered by bit masks
 * from the options. m_minAnsweredOn is shared by both directions as the base for per-question
 * answer-time offsets in milliseconds.
 */
using System;
using System.Collections.Generic;
using System.Json;
using MobileCrm.Data;
using MobileCrm.Data.Integration;

using Renvaren.Common;
using System.Linq;
using System.Text.RegularExpressions;
using System.Globalization;

namespace MobileCrm.UI.Questionnaire
{
	class JsonSerializer : BaseStorageSerializer
	{
		public const int lastMinorVersion = 0;
		private bool m_isMinimal = false;
		private int m_versionMinor = 0;
		private JsonQuestionFieldsMask m_questionFieldsToSerialize = JsonQuestionFieldsMask.None;
		private JsonGroupFieldsMask m_groupFieldsToSerialize = JsonGroupFieldsMask.None;
		private JsonQuestionnaireFieldsMask m_questionnaireFieldsToSerialize = JsonQuestionnaireFieldsMask.None;
		private DateTime? m_minAnsweredOn;
		/// <summary>
		/// Storage name shared by most image questions; an image answer writes its own "s" only
		/// when its storage differs from this.
		/// </summary>
		private string m_defaultStorage;
		/// <summary>
		/// When false, answers equal to their default are left out; Serialize reports the setting
		/// as "defanswers".
		/// </summary>
		private bool m_includeDefaultAnswers = true;

		public JsonSerializer(Questionnaire q, bool isOnSalesforce)
			: base(q, isOnSalesforce)
		{ }

		/// <summary>
		/// Options arrive as objects; only string values are honoured, so "includeUnanswered" must
		/// be the exact string "false" and each mask must be a decimal integer string, e.g. "3"
		/// turns on bits 1 and 2 of that mask. Missing, non-string or unparsable values keep the
		/// mask at None, which writes no optional property.
		/// </summary>
		public JsonSerializer(bool minimal, int minor, Dictionary<string, object> options, Questionnaire q, bool isOnSalesforce)
			: this(q, isOnSalesforce)
		{
			m_isMinimal = minimal;
			m_versionMinor = minor;

			if (options.ContainsKey("includeUnanswered") && "false".Equals(options["includeUnanswered"]))
			{
				m_includeDefaultAnswers = false;
			}

			if (options.TryGetValue("questionnaireProps", out var val1) && val1 is string str1 && int.TryParse(str1, out var maskQ))
			{
				m_questionnaireFieldsToSerialize = (JsonQuestionnaireFieldsMask)maskQ;
			}

			if (options.TryGetValue("groupProps", out var val2) && val2 is string str2 && int.TryParse(str2, out var maskGroup))
			{
				m_groupFieldsToSerialize = (JsonGroupFieldsMask)maskGroup;
			}

			if(options.TryGetValue("questionProps", out var val3) && val3 is string str3 && int.TryParse(str3, out var maskQuestion))
			{
				m_questionFieldsToSerialize = (JsonQuestionFieldsMask)maskQuestion;
			}
		}

		public override void Deserialize(string data)
		{
			JsonObject json;
			// A root that is not an object is rejected with the same message as a wrong version.
			if (JsonValue.Parse(data) is JsonObject jsonObj)
				json = jsonObj;
			else
				throw new Exception(Localization.Get("Alert.QuestionnaireInvalidJsonVersion"));

			// Every group and question is rebuilt from this template, so loading cannot proceed
			// without it.
			var templateQ = m_questionnaire.TemplateEntity as Questionnaire;
			if (templateQ == null)
				throw new Exception(Localization.Get("Alert.JsonMissingTemplateQuestionnaire"));

			bool isCorrectVersion = false;
			if (json.TryGetValue("@ver", out var jsonVerVal))
			{
				// Accepts a format letter followed by major.minor and checks only that the major
				// is 1; "f1.0" and "m1.7" pass, "f2.0" fails.
				var version = new Regex(@"^[m,f](\d+)\.\d+$").Match((string)jsonVerVal);
				if (version.Success && int.TryParse(version.Groups[1].Value, out var major) && major == 1)
				{
					isCorrectVersion = true;
				}
			}

			if (!isCorrectVersion)
				throw new Exception(Localization.Get("Alert.QuestionnaireInvalidJsonVersion"));

			try
			{
				// The header time is read as UTC and becomes the base that DeserializeQuestion
				// adds each "on" offset to.
				if (json.TryGetValue("@q", out var jsonOwner) && jsonOwner is JsonObject jsonOwnerObj && jsonOwnerObj.TryGetValue("on", out var answeredOnVal) && answeredOnVal.JsonType == JsonType.String && DateTime.TryParse((string)answeredOnVal, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var dt))
				{
					m_minAnsweredOn = dt;
				}

				// These are the questionnaire's live collections, so every Add below changes the
				// questionnaire directly.
				var qGroups = m_questionnaire.Groups;
				var qQuestions = m_questionnaire.Questions;

				var tGroups = templateQ.Groups.Cast<QuestionGroup>();
				var tQuestions = templateQ.Questions.Cast<Question>();

				// Each template group yields exactly one instance here; repeatable ones start as
				// repeat 1 and further repeats are cloned from it below.
				foreach (var templateGroup in tGroups)
				{
					var templateGroupInner = templateGroup;
					var newGroup = CreateGroupFromTemplate(templateGroup, templateGroup.RepeatEnabled ? 1 : 0);

					// Template questions are matched by their group name with any repeat suffix
					// stripped, so questions of template group copies also land in the single base
					// group.
					foreach (var templateQuestion in tQuestions.Where(q => templateGroupInner.PrimaryName.Equals(Question.StripDuplicateGroupName(q.GroupId?.PrimaryName, out _))))
					{
						var newQuestion = CreateQuestionFromTemplate(templateQuestion, newGroup);
						qQuestions.Add(newQuestion);
					}
					qGroups.Add(newGroup);
				}

				foreach (var templateQuestion in tQuestions.Where(q => q.GroupId == null))
				{
					var newQuestion = CreateQuestionFromTemplate(templateQuestion, null);
					qQuestions.Add(newQuestion);
				}

				// Keys starting with "@" are header entries; only "@root" carries answers, "@ver"
				// and "@q" were read above and the rest are skipped.
				foreach (var key in json.Keys)
				{
					if (key.StartsWith("@"))
					{
						if (key == "@root")
						{
							DeserializeGroup(json["@root"], null);
						}
						continue;
					}

					if (qGroups == null)
						continue;

					// An array stands for a repeatable group, entry i (1-based) filling repeat i.
					if (json[key] is JsonArray jsonArr)
					{
						for (int i = 1; i <= jsonArr.Count; ++i)
						{
							// The lookup returns the first group with this template name, the one
							// built from the template, so every extra repeat is cloned from it.
							// For three entries the original takes entry 1, then clones with index
							// 2 and 3 are added, their questions reset to defaults before their
							// entries are applied.
							var group = qGroups.Cast<QuestionGroup>().FirstOrDefault(g => g.TemplateName == key);
							if (i > 1 && group != null)
							{
								var clonedGroup = group.Clone(i, false);
								var clonedQuestions = m_questionnaire.Questions.Cast<Question>().Where(q => group.Equals(q.GroupId)).ToList().Select(
									q =>
									{
										var newQ = q.Clone(clonedGroup);
										newQ.ResetValueToDefault();
										return newQ;
									}
								).ToList();

								qQuestions.AddRange(clonedQuestions);
								qGroups.Add(clonedGroup);
								group = clonedGroup;
							}

							// Passing i makes DeserializeGroup look questions up under their
							// repeat-suffixed names.
							DeserializeGroup(jsonArr[i - 1], group, i);
						}
					}
					else
					{
						var value = json[key];
						// A plain object is matched by group name; when no group matches, question
						// values are still applied by name and only "@props" are dropped.
						var group = qGroups.Cast<QuestionGroup>().FirstOrDefault(g => g.Name == key);
						DeserializeGroup(value, group);
					}
				}
			}
			finally
			{
				ReleaseIdMapper();
			}
		}

		/// <summary>
		/// Copies the template group, clears its dependent properties and gives it a fresh primary
		/// key, keeping a link back to the template; a repeatIndex of 0 keeps the copied
		/// RepeatIndex.
		/// </summary>
		private QuestionGroup CreateGroupFromTemplate(QuestionGroup templateGroup, int repeatIndex = 0)
		{
			var group = m_questionnaire.CreateQuestionnaireEntity<QuestionGroup>();
			group.Copy(templateGroup);
			group.ClearDependentProperties(QuestionGroup.DependentProperties);
			group[group.Meta.PrimaryKeyName] = Guid.NewGuid();
			group.Questionnaire = m_questionnaire;
			group.TemplateEntity = templateGroup;
			if (repeatIndex > 0)
				group.RepeatIndex = repeatIndex;
			return group;
		}

		/// <summary>
		/// Copies the template question under a new key with its value reset to default; inside a
		/// repeatable group its name is rewritten with the group's repeat index so
		/// DeserializeGroup's suffixed lookup can find it.
		/// </summary>
		private Question CreateQuestionFromTemplate(Question templateQuestion, QuestionGroup parentGroup)
		{
			var question = m_questionnaire.CreateQuestionnaireEntity<Question>();
			question.Copy(templateQuestion);
			question.ClearDependentProperties(Question.DependentProperties);
			question[question.Meta.PrimaryKeyName] = Guid.NewGuid();
			question.Questionnaire = m_questionnaire;
			question.TemplateEntity = templateQuestion;
			question.ResetValueToDefault();

			if (parentGroup != null)
			{
				question.GroupId = parentGroup;

				if (parentGroup.RepeatEnabled)
					question.Name = QuestionBuilder.DuplicateName(question.Name, parentGroup.RepeatIndex);
			}

			return question;
		}

		private void DeserializeGroup(JsonValue jsonVal, QuestionGroup group, int repeatIndex = 0)
		{
			if (jsonVal is JsonObject jsonObj)
			{
				// The lookup covers all questions of the questionnaire, not only this group's, so
				// names must be unique for the right question to be found.
				var qQuestions = m_questionnaire.Questions.Cast<Question>();

				foreach (var key in jsonObj.Keys)
				{
					if (key.StartsWith("@"))
					{
						// Group properties are applied only when a group was resolved; "vis" and
						// "e" are true only for the number 1.
						if (key == "@props" && group != null)
						{
							var groupProps = jsonObj[key];
							if (groupProps.ContainsKey("l"))
								group.Label = (string)groupProps["l"];

							if (groupProps.ContainsKey("d"))
								group.Description = (string)groupProps["d"];

							if (groupProps.ContainsKey("vis"))
								group.InitiallyVisible = 1.Equals((int)groupProps["vis"]);

							if (groupProps.ContainsKey("e"))
								group.IsExpanded = 1.Equals((int)groupProps["e"]);
						}
					}
					else
					{
						var qName = key;
						// Repeat entries are keyed by template name, so the suffix is rebuilt
						// here, e.g. key "q1" with repeatIndex 2 gives "q1#002".
						if (repeatIndex > 0)
							qName = string.Format("{0}#{1:D3}", key, repeatIndex);

						var question = qQuestions.FirstOrDefault(q => q.Name == qName);
						if (question != null)
						{
							var qValue = jsonObj[key];
							// Minimal documents hold the bare value; full documents hold an object
							// handled by DeserializeQuestion.
							if (m_isMinimal)
							{
								question.Value = DeserializeQuestionValue(qValue, question);
							}
							else
							{
								DeserializeQuestion(qValue, question);
							}
						}
					}
				}
			}
			else
			{
				// A group entry that is not an object is reported as an invalid version.
				throw new Exception(Localization.Get("Alert.QuestionnaireInvalidJsonVersion"));
			}
		}

		private void DeserializeQuestion(JsonValue jsonObj, Question q)
		{
			// Every key is optional; a missing key leaves the value set from the template.
			if (jsonObj.ContainsKey("v"))
				q.Value = DeserializeQuestionValue(jsonObj["v"], q);

			if (jsonObj.ContainsKey("l"))
				q.Label = (string)jsonObj["l"];

			if (jsonObj.ContainsKey("d"))
				q.Description = (string)jsonObj["d"];

			if (jsonObj.ContainsKey("s") && jsonObj["s"].JsonType == JsonType.Number)
				q.Score = (decimal)jsonObj["s"];

			if (jsonObj.ContainsKey("vis"))
				q.IsVisible = 1.Equals((int)jsonObj["vis"]);

			// The number 1 maps to ServerWide and any other number to None.
			if (jsonObj.ContainsKey("r"))
				q.Required = 1.Equals((int)jsonObj["r"]) ? CrmLevel.ServerWide : CrmLevel.None;

			if (jsonObj.ContainsKey("st"))
				q.Style = (string)jsonObj["st"];

			// Offsets are added to the header time, e.g. base 10:00:00 plus 1500 gives 10:00:01.5;
			// without a header time they are ignored.
			if (m_minAnsweredOn.HasValue && jsonObj.ContainsKey("on") && jsonObj["on"].JsonType == JsonType.Number)
				q.AnsweredOn = m_minAnsweredOn.Value.AddMilliseconds((double)jsonObj["on"]);

			if (jsonObj.ContainsKey("sr"))
				q.TrySetValue("renvaren_showonreport", 1.Equals((int)jsonObj["sr"]));
		}

		/// <summary>
		/// Returns null whenever the question type and JSON kind do not pair up, e.g. a Boolean
		/// sent as a string, so the question's value is cleared.
		/// </summary>
		private object DeserializeQuestionValue(JsonValue jsonVal, Question q)
		{
			var qType = q.Type;
			if (jsonVal != null)
			{
				if ((qType == CrmType.Memo) && (jsonVal.JsonType == JsonType.String))
					return (string)jsonVal;

				if ((qType == CrmType.Boolean) && (jsonVal.JsonType == JsonType.Number))
					return 1.Equals((int)jsonVal);

				// Date-only values are written without a time zone and full values in UTC;
				// ToLocalTime converts full values into local time; date-only values are kept as they are.
				if ((qType == CrmType.DateTime) && (jsonVal.JsonType == JsonType.String))
				{
					var parsedDate = DateTime.Parse((string)jsonVal);
					return q.Format == CrmDisplayFormat.DateOnly ? parsedDate : parsedDate.ToLocalTime();
				}

				if ((qType == CrmType.Lookup) && (jsonVal.JsonType == JsonType.String))
				{
					// Reverses the "entity;id" text written by SerializeQuestionValue, e.g.
					// "account;123" becomes "account,123," before the id is converted back; if
					// conversion yields nothing the rewritten text is parsed as is. An empty
					// string falls through to null, while text without ';' after its first
					// character throws.
					var value = (string)jsonVal;
					if (!string.IsNullOrEmpty(value))
					{
						var guidPos = value.IndexOf(";");
						if (guidPos > 0)
						{
							value = string.Format("{0},{1},", value.Substring(0, guidPos), value.Substring(guidPos + 1));
							var newId = ConvertLookupIdFromSF(value);
							if (string.IsNullOrEmpty(newId))
								newId = value;
							return Reference.ParseText(newId, true);
						}
						else
						{
							throw new ArgumentException("Alert.QuestionnaireInvalidJsonLookup");
						}
					}
				}
				else if ((qType == CrmType.Picklist || qType == CrmType.State) && jsonVal.JsonType == JsonType.Number)
				{
					return (int)jsonVal;
				}
				else if ((qType == CrmType.Money) && jsonVal.JsonType == JsonType.Number)
				{
					return (decimal)jsonVal;
				}
				else if (q.IsVisualInspection)
				{
					// Tag entries are edited in place: "gid" is renamed to "name" and an "id" is
					// added from the group with that name when one exists, and the array's text
					// becomes the value.
					if (jsonVal is JsonObject jsonObjQuestionAnswer && jsonObjQuestionAnswer.TryGetValue("tags", out var tags) && tags is JsonArray tagData)
					{
						var groups = m_questionnaire.Groups.Cast<QuestionGroup>();
						foreach (JsonObject tagDataEntry in tagData)
						{
							if (tagDataEntry.TryGetValue("gid", out var groupName))
							{
								tagDataEntry.Remove("gid");
								tagDataEntry.Add("name", groupName);
								var group = groups.FirstOrDefault(g => g.Name.Equals((string)groupName));
								var guid = group?.Id;
								if (guid != null)
									tagDataEntry.Add("id", guid.ToString());
							}
						}
						return tagData.ToString();
					}
				}
			}
			return null;
		}

		/// <summary>
		/// For example, minimal mode with a requested minor of 5 writes "m1.0", since the minor is
		/// capped at lastMinorVersion.
		/// </summary>
		private string GetVersionString()
		{
			return string.Format("{0}1.{1}", m_isMinimal ? "m" : "f", m_versionMinor <= lastMinorVersion ? m_versionMinor : lastMinorVersion);
		}

		public override string Serialize()
		{
			var jsonObj = new JsonObject();
			jsonObj.Add("@ver", GetVersionString());

			try
			{
				// A new set is started only on Salesforce; when it ends up non-empty its entries
				// are written comma-joined under "localGuids".
				if (m_isOnSalesforce)
				{
					localGuids = new HashSet<string>();
				}

				var jsonQ = new JsonObject();

				jsonQ.Add("ID", m_questionnaire.Id.ToString());
				jsonQ.Add("defanswers", m_includeDefaultAnswers ? 1 : 0);
				if (m_questionnaireFieldsToSerialize.HasFlag(JsonQuestionnaireFieldsMask.TemplateId))
					jsonQ.Add("tID", m_questionnaire.TemplateId.Id.ToString());

				// The creator is read once and then written by name and/or id depending on the
				// mask bits.
				var createdBy = m_questionnaire.TryGetValue<IReference>("createdby");
				if (m_questionnaireFieldsToSerialize.HasFlag(JsonQuestionnaireFieldsMask.CreatedBy))
					jsonQ.Add("by", createdBy.PrimaryName);
				if (m_questionnaireFieldsToSerialize.HasFlag(JsonQuestionnaireFieldsMask.CreatedById))
					jsonQ.Add("byID", createdBy.Id.ToString());

				var qQuestions = m_questionnaire.Questions.Cast<Question>();

				if (m_questionnaire.ScoringEnabled)
				{
					var score = m_questionnaire.Score;
					// A questionnaire with scoring but no score yet writes JSON null.
					jsonQ.Add("s", score.HasValue ? (JsonValue)score.Value : null);
					if (m_questionnaireFieldsToSerialize.HasFlag(JsonQuestionnaireFieldsMask.ScoreLabel))
						jsonQ.Add("sl", m_questionnaire.Result);
				}

				// Picks the storage pair used by the most image questions, e.g. five on SharePoint
				// and two on an entity give "@sharepoint"; on a tie the pair met first wins
				// because the ordering is stable.
				var defaultAttachmentGroup = qQuestions.Where(q => q.Type == CrmType.Image).GroupBy(q => new { q.AttachmentEntity, q.AttachmentCloudSource }).OrderByDescending(item => item.Count()).FirstOrDefault();
				if (defaultAttachmentGroup != null)
				{
					m_defaultStorage = GetStorageName(defaultAttachmentGroup.Key.AttachmentEntity, defaultAttachmentGroup.Key.AttachmentCloudSource);
					jsonQ.Add("ds", m_defaultStorage);
				}

				// The base must be fixed before any question is written, since
				// CreateJsonQuestionObject measures offsets from it; a value loaded by Deserialize
				// is kept, else the earliest answer time is used, else the current time. It is
				// written in UTC without a zone suffix.
				if (m_questionnaireFieldsToSerialize.HasFlag(JsonQuestionnaireFieldsMask.AnsweredOn))
				{
					if (!m_minAnsweredOn.HasValue)
					{
						m_minAnsweredOn = qQuestions.Where(q => q.AnsweredOn.HasValue).OrderBy(q => q.AnsweredOn).Select(q => q.AnsweredOn).FirstOrDefault();
						if (!m_minAnsweredOn.HasValue)
						{
							m_minAnsweredOn = DateTime.Now;
						}
					}
					jsonQ.Add("on", m_minAnsweredOn.Value.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss"));
				}

				jsonObj.Add("@q", jsonQ);

				var jsonDefaultGroupObj = new JsonObject();
				var defaultGroupQs = qQuestions.Where(q => q.GroupId == null);

				AddQuestions(jsonDefaultGroupObj, defaultGroupQs);

				// "@root" is written only when some ungrouped question produced output.
				if (jsonDefaultGroupObj.Count > 0)
				{
					jsonObj.Add("@root", jsonDefaultGroupObj);
				}

				foreach (var group in m_questionnaire.Groups.Cast<QuestionGroup>())
				{
					var jsonGroupObj = CreateJsonGroupObject(group);

					// Repeat instances are appended in group order to one array keyed by template
					// name; in minimal mode a non-repeat group with no output is left out.
					if (group.RepeatEnabled)
					{
						var arrayName = group.TemplateName;
						if (jsonObj.TryGetValue(arrayName, out var jsonVal) && jsonVal is JsonArray jsonGroupArray)
						{
							jsonGroupArray.Add(jsonGroupObj);
						}
						else
						{
							jsonObj.Add(arrayName, new JsonArray(jsonGroupObj));
						}
					}
					else if (!m_isMinimal || jsonGroupObj.Count > 0)
					{
						jsonObj.Add(group.Name, jsonGroupObj);
					}
					group.IsDirty = false;
				}

				if (localGuids?.Count > 0)
				{
					jsonObj.Add("localGuids", string.Join(",", localGuids));
				}
			}
			finally
			{
				ReleaseIdMapper();
			}

			return jsonObj.ToString();
		}

		private JsonValue SerializeQuestionValue(Question q, out bool isDefault)
		{
			// An image answer is represented by its attached note count, not its Value; with no
			// images it counts as default and writes null.
			if (q.Type == CrmType.Image)
			{
				var imageCount = QuestionController.FindQuestionNotes(q.Name, m_questionnaire).Count();
				if (imageCount > 0)
				{
					var jsonImg = new JsonObject();
					jsonImg.Add("c", imageCount);
					var storage = GetStorageName(q.AttachmentEntity, q.AttachmentCloudSource);
					if (storage != m_defaultStorage)
						jsonImg.Add("s", storage);

					// Inverse of the tag handling in DeserializeQuestionValue: "id" is dropped and
					// "name" is renamed to "gid", so only group names travel.
					if (q.IsVisualInspection && q.Value is string jsonString)
					{
						var tags = JsonValue.Parse(jsonString) as JsonArray;
						if (tags != null)
						{
							foreach (JsonObject tagDataEntry in tags)
							{
								tagDataEntry.Remove("id");
								if (tagDataEntry.TryGetValue("name", out var guid))
								{
									tagDataEntry.Remove("name");
									tagDataEntry.Add("gid", guid);
								}
							}
						}
						jsonImg.Add("tags", tags);
					}

					isDefault = false;
					return jsonImg;
				}
				isDefault = true;
				return null;
			}

			if (q.Value != null)
			{
				// Default detection is Equals on DefaultValue, so a value of a different boxed
				// type than its default counts as changed.
				isDefault = q.Value.Equals(q.DefaultValue);

				if (q.Type == CrmType.Memo)
				{
					return new JsonPrimitive(q.SerializedValue);
				}
				else if (q.Type == CrmType.Boolean)
				{
					return new JsonPrimitive(q.Value.Equals(true) ? 1 : 0);
				}
				else if ((q.Type == CrmType.DateTime) && (q.Value is DateTime))
				{
					// Date-only values are written without conversion; full values are converted
					// to UTC first.
					if (q.Format == CrmDisplayFormat.DateOnly)
					{
						var dateTimeValue = (DateTime)q.Value;
						return new JsonPrimitive(dateTimeValue.ToString("yyyy-MM-dd"));
					}
					else
					{
						var dateTimeValue = (DateTime)q.Value;
						return new JsonPrimitive(dateTimeValue.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss"));
					}
				}
				else if (q.Type == CrmType.Lookup)
				{
					// Written as "entity;id" with the id passed through ConvertId; text that
					// cannot be parsed falls through to null.
					var refVal = Reference.ParseText(q.SerializedValue, false);
					if (refVal != null)
					{
						var newId = ConvertId(refVal);
						return new JsonPrimitive(string.Format("{0};{1}", refVal.EntityName, newId));
					}
				}
				else if ((q.Type == CrmType.Picklist || q.Type == CrmType.State) && q.Value is int)
				{
					return new JsonPrimitive((int)q.Value);
				}
				else if ((q.Type == CrmType.Money) && q.Value is decimal)
				{
					return new JsonPrimitive((decimal)q.Value);
				}
			}
			else
			{
				// An empty answer counts as default only when the question has no default value.
				isDefault = (q.DefaultValue == null);
			}

			// Types not handled above produce null while isDefault keeps the result computed for
			// them.
			return null;
		}

		private JsonObject CreateJsonGroupObject(QuestionGroup group)
		{
			var jsonObj = new JsonObject();

			// Members are matched by group Id, so each repeat instance gathers only its own
			// questions.
			var questions = m_questionnaire.Questions.Cast<Question>().Where(q => group.Id.Equals(q.GroupId?.Id));
			AddQuestions(jsonObj, questions);

			// Group properties are written only in full mode, only when their mask bit is set and
			// only when they differ from the template.
			if (!m_isMinimal)
			{
				var jsonGroup = new JsonObject();
				if (m_groupFieldsToSerialize.HasFlag(JsonGroupFieldsMask.Label) && group.PropertyDiffersFromTemplate("renvaren_label", out var labelVal))
				{
					jsonGroup.Add("l", (labelVal as string) ?? string.Empty);
				}

				if (m_groupFieldsToSerialize.HasFlag(JsonGroupFieldsMask.Description) && group.PropertyDiffersFromTemplate("renvaren_description", out var descVal))
				{
					jsonGroup.Add("d", (descVal as string) ?? string.Empty);
				}

				if (m_groupFieldsToSerialize.HasFlag(JsonGroupFieldsMask.Visible) && group.PropertyDiffersFromTemplate("renvaren_visible", out var visibleVal))
				{
					jsonGroup.Add("vis", (visibleVal is bool) && (bool)visibleVal ? 1 : 0);
				}

				if (m_groupFieldsToSerialize.HasFlag(JsonGroupFieldsMask.Expanded) && group.PropertyDiffersFromTemplate("renvaren_expanded", out var expandedVal))
				{
					jsonGroup.Add("e", (expandedVal is bool) && (bool)expandedVal ? 1 : 0);
				}

				if (jsonGroup.Count > 0)
					jsonObj.Add("@props", jsonGroup);
			}

			return jsonObj;
		}

		/// <summary>
		/// Questions are keyed by template name, so repeat instances need no suffix inside their
		/// array entry; IsDirty is cleared even for questions left out.
		/// </summary>
		private void AddQuestions(JsonObject jsonObj, IEnumerable<Question> questions)
		{
			foreach (var q in questions)
			{
				var qData = CreateJsonQuestionObject(q, out var serialize);

				if (serialize)
				{
					jsonObj.Add(q.TemplateName, qData);
				}
				q.IsDirty = false;
			}
		}

		/// <summary>
		/// In minimal mode the bare value is returned, null included, and is written unless it is a
		/// default that should be left out.
		/// </summary>
		private JsonValue CreateJsonQuestionObject(Question q, out bool serialize)
		{
			var val = SerializeQuestionValue(q, out var isDefault);
			if (m_isMinimal)
			{
				serialize = (!isDefault || m_includeDefaultAnswers);
				return val;
			}

			var jsonObj = new JsonObject();

			// Value, score and value label share one filter; the property keys below are written
			// regardless of it.
			if (!isDefault || m_includeDefaultAnswers)
			{
				jsonObj.Add("v", val);

				if (m_questionnaire.ScoringEnabled && q.Score != decimal.Zero)
				{
					jsonObj.Add("s", q.Score);
				}

				if (m_questionFieldsToSerialize.HasFlag(JsonQuestionFieldsMask.ValueLabel))
				{
					if (!String.IsNullOrEmpty(q.ValueLabel) && q.SerializedValue != q.ValueLabel)
						jsonObj.Add("vl", q.ValueLabel);
				}
			}

			if (m_questionFieldsToSerialize.HasFlag(JsonQuestionFieldsMask.Label) && q.PropertyDiffersFromTemplate("renvaren_label", out var labelVal))
			{
				jsonObj.Add("l", (labelVal as string) ?? string.Empty);
			}

			if (m_questionFieldsToSerialize.HasFlag(JsonQuestionFieldsMask.Description) && q.PropertyDiffersFromTemplate("renvaren_description", out var descVal))
			{
				jsonObj.Add("d", (descVal as string) ?? string.Empty);
			}

			if (m_questionFieldsToSerialize.HasFlag(JsonQuestionFieldsMask.Visible) && q.PropertyDiffersFromTemplate("renvaren_visible", out var visibleVal))
			{
				jsonObj.Add("vis", (visibleVal is bool) && (bool)visibleVal ? 1 : 0);
			}

			if (m_questionFieldsToSerialize.HasFlag(JsonQuestionFieldsMask.Required) && q.PropertyDiffersFromTemplate("renvaren_required", out var reqLevelSf))
			{
				// Any int above this threshold writes 1 and anything else, including a non-int,
				// writes 0.
				jsonObj.Add("r", (reqLevelSf is int && (int)reqLevelSf > 473220000) ? 1 : 0);
			}

			if (m_questionFieldsToSerialize.HasFlag(JsonQuestionFieldsMask.ShowOnReport) && q.PropertyDiffersFromTemplate("renvaren_showonreport", out var showOnReportVal))
			{
				jsonObj.Add("sr", (showOnReportVal is bool) && (bool)showOnReportVal ? 1 : 0);
			}

			if (m_questionFieldsToSerialize.HasFlag(JsonQuestionFieldsMask.Style) && q.PropertyDiffersFromTemplate("renvaren_style", out var styleVal))
			{
				if (styleVal is string style)
					jsonObj.Add("st", style);
			}
			if (m_questionFieldsToSerialize.HasFlag(JsonQuestionFieldsMask.Index))
			{
				jsonObj.Add("i", q.Index);
			}

			if (m_questionFieldsToSerialize.HasFlag(JsonQuestionFieldsMask.AnsweredOn) && m_minAnsweredOn.HasValue && q.AnsweredOn.HasValue)
			{
				// Offsets are milliseconds from the base, e.g. base 10:00:00 and answer
				// 10:00:02.250 give 2250; answers earlier than the base are left out.
				var limit = (q.AnsweredOn.Value - m_minAnsweredOn.Value).TotalMilliseconds;
				if (limit >= 0)
				{
					jsonObj.Add("on", limit);
				}
			}

			// A full-mode question is kept only when at least one key was written.
			serialize = jsonObj.Count > 0;

			return jsonObj;
		}

		/// <summary>
		/// Only the "renvaren_sharepointdoc" entity is mapped to an "@" name per cloud source;
		/// other entities and unlisted sources return the entity name unchanged.
		/// </summary>
		private string GetStorageName(string storageEntity, CloudStorageSource cloudSource)
		{
			var res = storageEntity;
			if (storageEntity == "renvaren_sharepointdoc")
			{
				switch (cloudSource)
				{
					case CloudStorageSource.SharePoint:
						res = "@sharepoint";
						break;
					case CloudStorageSource.Box:
						res = "@box";
						break;
					case CloudStorageSource.GoogleDrive:
						res = "@google";
						break;
					case CloudStorageSource.OneDrive:
						res = "@onedrive";
						break;
					case CloudStorageSource.DropBox:
						res = "@dropbox";
						break;
				}
			}
			return res;
		}
	}
}
