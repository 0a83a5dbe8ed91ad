/*
 * Runs one workflow step that applies a built-in function, chosen by SerializedFunction, to its
 * arguments and stores the outcome in the variable named by SerializedVariable through the
 * ExecutionContext. Execute pushes the step on context.CallStack, dispatches to an inline branch
 * or to one of the private helpers below, and pops the step before returning null. Branches that
 * wait on a repository request, GPS, a message box or an entity picker return
 * ExecutionContext.AsyncResult instead, and their callbacks store the result and call
 * context.Execute to resume the workflow. Arguments are read by position through the inherited
 * GetArgumentValue family, and results are stored with context.SetVariable, apart from branches
 * that change a list or entity in place.
 */
using MobileCrm.Data;
using MobileCrm.Data.FetchXml;
using Renvaren.Data;
using Renvaren.UI;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml.Serialization;

namespace MobileCrm.UI.Workflow
{
	/// <summary>
	/// Workflow step whose serialized form carries the function code here and, through
	/// ExpressionStep, the target variable path and the argument list that each branch of Execute
	/// reads by position.
	/// </summary>
	public class FunctionStep : ExpressionStep
	{
        /// <summary>
        /// Serialized as the func element; its value decides which branch of Execute runs, and so
        /// how many arguments are read and which types they must have.
        /// </summary>
        [XmlElement("func")]
        public Function SerializedFunction { get; set; }

		/// <summary>
		/// Returns null when the step finished synchronously, and ExecutionContext.AsyncResult when
		/// a callback will later resume the workflow through context.Execute.
		/// </summary>
		public override object Execute(ExecutionContext context)
		{
			context.CallStack.Push(this);
			string variablePath;
			var function = this.SerializedFunction;
            // Starts as the plain variable path; SelectEntity extends it with .@this, while the
            // entity-loading branches reset it before use.
            variablePath = this.SerializedVariable;
			string entityName;
			switch (function)
			{
				case Function.Assign:
					object resultVal = null;
					CrmType assignType = GetVariableType(context);
					// Lookup targets reuse the LoadReference branch; because function is still
					// Assign there, the entity name comes from the variable's own EntityName and
					// the value is written to the plain path without .@this.
					if (assignType == CrmType.Lookup)
						goto case Function.LoadReference;
					if (assignType.IsText())
						resultVal = GetArgumentValueAsText(context, 0);
					else
						resultVal = GetArgumentValue(context, 0);
					// Numeric targets are coerced by CastResult, so assigning 2.5 to an integer
					// variable stores 2 and 3.5 stores 4; a null value skips the cast and is
					// stored as null.
					if (assignType.IsNumeric() && resultVal != null)
						resultVal = CastResult(resultVal, GetVariableType(context));
					context.SetVariable(this.SerializedVariable, resultVal);
					break;
				case Function.Convert:
					// The target type comes from the variable's declared type, not from the
					// argument.
					object result = Conversion(GetVariableType(context), GetArgumentValue(context, 0));
					context.SetVariable(this.SerializedVariable, result);
					break;
				case Function.Clear:
					object val = null;
					// Array variables are emptied in place, so the same list object stays in the
					// variable; Lookup variables are left untouched; every other type is set to
					// null.
					switch (GetVariableType(context))
					{
						case CrmType.Array:
							val = GetVariableValue(context);
							((System.Collections.IList)val).Clear();
							break;
						case CrmType.Lookup:
							break;
					    default:
                            context.SetVariable(this.SerializedVariable, val);
							break;
					}
					break;
				case Function.AddPrefix:
					Append(context, true);
					break;
				case Function.AddSufix:
					Append(context, false);
					break;
				case Function.Concat:
					Concat(context, 2);
					break;
				case Function.Concat3:
					Concat(context, 3);
					break;
				case Function.Addition:
				case Function.Difference:
				case Function.Division:
				case Function.Multiplication:
					MathFunction(context, function);
					break;
				case Function.GetUnixTime:
					var date = (DateTime)GetArgumentValue(context, 0);
					// Whole seconds since the UTC epoch: the date is first made UTC, and
					// Convert.ToInt64 rounds the fractional seconds, so a moment 90.4 seconds
					// after the epoch gives 90. Argument 0 must be a DateTime.
					var unixTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
					long endTime = System.Convert.ToInt64((date.ToUniversalTime() - unixTime).TotalSeconds);
					context.SetVariable(this.SerializedVariable, endTime);
					break;
				case Function.GetDateTimePart:
					GetDateTimePart(context);
					break;
				case Function.GetDate:
					var time = (DateTime)GetArgumentValue(context, 0);
					// Drops the time of day and keeps the argument's Kind.
					context.SetVariable(this.SerializedVariable, time.Date);
					break;
                case Function.SetNow:
                    context.SetVariable(this.SerializedVariable, DateTime.Now);
                    break;
                case Function.SetToday:
					context.SetVariable(this.SerializedVariable, DateTime.Today);
					break;
				case Function.SetTomorrow:
					context.SetVariable(this.SerializedVariable, DateTime.Today.AddDays(1));
					break;
				case Function.AddMinutes:
				case Function.AddHours:
				case Function.AddDays:
				case Function.AddWeeks:
				case Function.AddMonths:
				case Function.AddYears:
					DateTimeFunction(context, function);
					break;
				case Function.TimeDifference:
					CalculateTimeDifference(context);
					break;
				case Function.Negate:
					// Convert.ToBoolean treats a non-zero number as true and a null argument as
					// false, so a null argument stores true here.
					bool negateValue = System.Convert.ToBoolean(GetArgumentValue(context, 0));
					context.SetVariable(this.SerializedVariable, !negateValue);
					break;
				case Function.AddParty:
					AddParty(context);
					break;
				case Function.RemoveParty:
					RemoveParty(context);
					break;
				case Function.AddItem:
					AddItem(context, false);
					break;
				case Function.InsertItem:
					AddItem(context, true);
					break;
				case Function.GetItem:
					GetItem(context);
					break;
				case Function.RemoveItem:
					RemoveItem(context);
					break;
				case Function.ClearItems:
					ClearItems(context);
					break;
				case Function.IncludeFilter:
					// Copies argument 0 unchanged into the variable.
					context.SetVariable(this.SerializedVariable, GetArgumentValue(context, 0));
					break;
				case Function.Format:
					Format(context);
					break;
				case Function.FormatSingle:
					FormatSingle(context);
					break;
				case Function.FormatSpecial:
					FormatSpecial(context);
					break;
				case Function.IndexOf:
					PatternIndexOf(context);
					break;
				case Function.SubString:
					SubString(context);
					break;
				case Function.SetGpsPosition:
					// When the location request starts, the step is popped and the workflow waits
					// for the GPS callback; otherwise UpdateGPS has already shown an error and
					// execution continues synchronously.
					if (UpdateGPS(context))
					{
						context.CallStack.Pop();
						return ExecutionContext.AsyncResult;
					}
					break;
				case Function.Save:
					// Only entity variables can be saved; any other value throws before a request
					// is made.
					var saveEntity = context.GetVariable(this.SerializedVariable) as DynamicEntity;
					if (saveEntity == null)
					{
						throw new InvalidOperationException("Save action is not implemented for this variable.");
					}

					System.IDisposable saveReq = null;
                    // saveReq is still null if the callback runs before SaveInstance returns, so a
                    // synchronous completion skips context.Execute and the step just continues
                    // below; a later callback sees the request and resumes the workflow. Errors
                    // are shown but do not stop the workflow.
                    saveReq = DynamicRepository.SaveInstance(saveEntity, (ex) =>
					{
						if (ex != null)
							context.ExternalActions.SayError(ex);
						if (saveReq != null)
							context.Execute();
                    }, () => context.ExternalActions.ShowLocalizedWait("Msg.Saving"));
					if (saveReq != null)
					{
						// The stack entry is popped before returning here, as in the
						// LoadReference, LoadFetch and aggregate branches.
						context.CallStack.Pop();
						return ExecutionContext.AsyncResult;
					}
					break;
				case Function.Delete:
					// Follows the same pattern as Save, but a successful delete also clears the
					// variable, so the workflow no longer holds the removed entity.
					var deleteEntity = context.GetVariable(this.SerializedVariable) as DynamicEntity;
					if (deleteEntity == null)
					{
						throw new InvalidOperationException("Delete action is not implemented for this variable.");
					}

					System.IDisposable delReq = null;
                    delReq = DynamicRepository.DeleteInstance(deleteEntity, (ex) =>
					{
						if (ex != null)
							context.ExternalActions.SayError(ex);
						else
							context.SetVariable(SerializedVariable, null);
						if (delReq != null)
							context.Execute();
                    }, () => context.ExternalActions.ShowLocalizedWait("Msg.Saving"));
					if (delReq != null)
					{
						context.CallStack.Pop();
						return ExecutionContext.AsyncResult;
					}
					break;
				case Function.SaveAfter:
				{
					// The entity is not saved here: it is attached to a child collection of the
					// parent entity in argument 0, named after the variable (variable order gives
					// Private-order), and the collection is marked dirty.
					var saveAfterEntity = context.GetVariable(this.SerializedVariable) as DynamicEntity;
					if (saveAfterEntity == null)
					{
						throw new InvalidOperationException("SaveAfter action is not implemented for this variable:" + SerializedVariable);
					}
					var parentEntity = GetArgumentValue(context, 0) as DynamicEntity;
					if (parentEntity == null)
					{
						throw new InvalidOperationException("SaveAfter action is not implemented for this argument." + SerializedArguments[0]);
					}
					string collectionName = "Private-" + SerializedVariable;
					var children = parentEntity.GetChildrenCollection(collectionName);
					// The collection is created on first use and typed with the child's entity
					// name.
					if (children == null)
					{
						children = new DynamicEntityCollection();
						parentEntity.SetChildrenCollection(children, collectionName, saveAfterEntity.EntityName);
					}
					children.IsDirty = true;
					// The Contains check keeps repeated SaveAfter calls from adding the same
					// entity twice.
					if (!children.Contains(saveAfterEntity))
					{
						children.Add(saveAfterEntity);
					}
					break;
				}

				case Function.LoadReference:
					variablePath = SerializedVariable;
					// True only when this case is reached directly; an Assign to a Lookup arrives
					// here through goto with function still Assign.
					if (function == Function.LoadReference)
					{
						// Argument 1 names the entity; a temporary entity variable of that type is
						// registered under the variable name, and the loaded value goes to its
						// .@this path.
						entityName = GetArgumentValue(context, 1).ToString();
                        AddTempEntityVariable(context, entityName);
						variablePath += ".@this";
					}
					else
					{
						entityName = GetEntityName(context);
					}
					IReference reference = GetArgumentValue(context, 0) as IReference;
					// A missing reference, or one that points at another entity type, clears the
					// target instead of loading anything.
					if (reference == null || reference.EntityName != entityName)
					{
						context.SetVariable(variablePath, null);
						break;
					}
					var ea = context.ExternalActions;
                    var repository = DynamicRepository.GetInstance(entityName);
					// TryCopy is tried first; the record is loaded by id only when it returns
					// null, online or offline according to Configuration.Instance.IsOnline.
					DynamicEntity copiedEntity = repository.TryCopy(reference);
					if (copiedEntity != null)
					{
						context.SetVariable(variablePath, copiedEntity);
					}
					else
					{
						System.IDisposable req = null;
						// req is null only while the callback runs inside LoadInstanceById, so an
						// immediate completion finishes the step synchronously and a later one
						// resumes the workflow.
						req = repository.LoadInstanceById(Configuration.Instance.IsOnline, reference.Id,
							(entity, ex) =>
							{
								if (ex != null && ea != null)
									ea.SayError(ex);
								context.SetVariable(variablePath, entity);
								if (req != null)
									context.Execute();
							}, () => ea?.ShowLocalizedWait("Msg.Loading"));
						if (req != null)
						{
							context.CallStack.Pop();
							return ExecutionContext.AsyncResult;
						}
					}
					break;
				case Function.NewInstance:
				case Function.LoadFetch:
				case Function.AssignNew:
					variablePath = SerializedVariable;
					// NewInstance and LoadFetch take the entity name from argument 0 and write to
					// the .@this path of a temporary entity variable; AssignNew uses the entity
					// name and path of the existing variable.
					if (function != Function.AssignNew)
					{
						entityName = GetArgumentValue(context, 0).ToString();
                        AddTempEntityVariable(context, entityName);
						variablePath += ".@this";
					}
					else
					{
						entityName = GetEntityName(context);
					}
                    var entityRepository = DynamicRepository.GetInstance(entityName);
					// A second argument is handed to Fetch.Deserialize; the resulting query gets
					// the repository's default attribute list, its macros are filled from workflow
					// variables, and a single record is loaded.
					if (SerializedArguments.Count > 1)
					{
						var fileName = GetArgumentValue(context, 1).ToString();
                        var loadFetch = Fetch.Deserialize(fileName);
						loadFetch.Entity.Attributes = entityRepository.Fetch.Entity.Attributes;
						loadFetch.Entity.ApplyMacros(context.GetVariable);

						var ea2 = context.ExternalActions;
						System.IDisposable req = null;
						req = entityRepository.LoadSingle(Configuration.Instance.IsOnline, loadFetch,
						(entity, ex) =>
						{
							if (ex != null)
								ea2.SayError(ex);
							context.SetVariable(variablePath, entity);
							if (req != null)
								context.Execute();
						}, () => ea2.ShowLocalizedWait("Msg.Loading"));
						if (req != null)
						{
							context.CallStack.Pop();
							return ExecutionContext.AsyncResult;
						}
					}
					else
					{
                        // Without a query, a new instance is created and flagged online or offline
                        // to match the current configuration.
                        var entity = entityRepository.CreateNewInstance();
						entity.IsOnline = Configuration.Instance.IsOnline;
                        context.SetVariable(variablePath, entity);
					}
					break;
				case Function.LengthOf:
					int arrayCnt = 0;
					// String lists report their item count; any other value reports the length of
					// its text form, with null counting as 0. The count is then cast to the
					// variable's numeric type, so a Double target receives 3.0 rather than 3.
					var arrVal = GetArgumentValue(context, 0) as IList<string>;
					if (arrVal != null)
					{
						arrayCnt = arrVal.Count;
					}
					else
					{
						string txtVal = GetArgumentValueAsText(context, 0);
						arrayCnt = txtVal == null ? 0 : txtVal.Length;
					}
					CrmType varType = GetVariableType(context);
					context.SetVariable(this.SerializedVariable, CastResult(arrayCnt, varType));
					break;
				case Function.ElementAt:
					object elementAt = null;
					// Argument 1 must be a boxed int, because the unboxing cast throws for other
					// numeric types. An index outside 0 to Count-1, or an argument that is not a
					// list, stores null.
					int indexVal = (int)GetArgumentValue(context, 1);
					var items = GetArgumentValue(context, 0) as System.Collections.IList;
					if (items != null)
					{
						elementAt = indexVal >= 0 && indexVal < items.Count ? items[indexVal] : null;
					}
					context.SetVariable(this.SerializedVariable, elementAt);
					break;
				case Function.MessageBox:
					string messageKey = GetArgumentValueAsText(context, 0);
					IList<string> buttonArray = GetArgumentValue(context, 1) as IList<string>;
					// Without buttons, a single localized OK button is shown. The last button is
					// passed separately from the full list, and the callback stores whatever value
					// the message box reports before resuming.
					if (buttonArray == null || buttonArray.Count == 0)
					{
						buttonArray = new[] { Localization.Get("Cmd.Ok") };
					}
					context.ExternalActions.MessageBox(x => {
						context.SetVariable(SerializedVariable, x);
						context.Execute();
					}, GetLocalizedText(messageKey), buttonArray.Last(), buttonArray.ToArray());
					return ExecutionContext.AsyncResult;
				case Function.SelectEntity:
					entityName = GetArgumentValueAsText(context, 0);
                    AddTempEntityVariable(context, entityName);
					// variablePath still holds SerializedVariable here, so the picked item lands
					// at its .@this path. The picker is limited to the one entity type from
					// argument 0 and resolves macros of its virtual relationship from workflow
					// variables.
					variablePath += ".@this";
					string entityText = GetArgumentValueAsText(context, 1);
					LookupForm.SelectEntityDialog(new Relationship("@virtual") { CustomMacro = context.GetVariable }, null,
						item => {
							context.SetVariable(variablePath, item);
							context.Execute();
                        }, entityText,
						false, new[] { entityName }, true);
					return ExecutionContext.AsyncResult;
				case Function.LoadAggregate:
					// Arguments 1 to 3 are the fetch text, the attribute to aggregate and the
					// aggregate kind; the attribute is added to the fetch entity with that
					// aggregate.
					string fetch = GetArgumentValueAsText(context, 1);
					string aggrAttribute = GetArgumentValueAsText(context, 2);
					string aggrType = GetArgumentValueAsText(context, 3);
					var fetchObj = MobileCrm.Data.FetchXml.Fetch.Deserialize(fetch);
					var attr = fetchObj.Entity.AddAttribute(aggrAttribute, true);
					attr.Aggregate = aggrType;
					// Distinct counts are sent as a column count with the distinct flag, so
					// duplicates are counted once.
					if (aggrType == "countcolumndistinct")
					{
						attr.Aggregate = "countcolumn";
						attr.Distinct = true;
					}
					// The alias lets the callback find the value under the fixed name agg in the
					// single returned row.
					attr.Alias = "agg";
					fetchObj.IsAggregate = true;
					fetchObj.Entity.ApplyMacros(context.GetVariable);

					var aggEa = context.ExternalActions;
					var aggrRepository = new DynamicRepository(fetchObj, null, false);
					System.IDisposable aggrReq = null;
					aggrReq = aggrRepository.LoadSingle(Configuration.Instance.IsOnline, fetchObj, (entity, ex) =>
					{
						if (ex != null && aggEa != null)
							aggEa.SayError(ex);
						// If no row or no value comes back, the variable keeps its previous value
						// instead of being cleared.
						object aggregateValue = null;
						if (entity != null)
							aggregateValue = entity.TryGetValue<Object>("agg");
						if (aggregateValue != null)
							context.SetVariable(SerializedVariable, aggregateValue);
						if (aggrReq != null)
							context.Execute();
                    }, ()=>aggEa?.ShowLocalizedWait("Msg.Loading"));
					if(aggrReq != null)
					{
						context.CallStack.Pop();
						return ExecutionContext.AsyncResult;
					}
					break;
				case Function.OpenForm:
                    // Opens the record held in the variable and does nothing when it is not a
                    // reference. Argument 0 may hold JSON whose parsed dictionary is passed as
                    // extra values to the edit form; the cast requires the parser to return a
                    // Dictionary. Questionnaire records open in the questionnaire player instead,
                    // and the step does not wait for either form.
                    var resultEntity = GetVariableValue(context) as IReference;
                    if (resultEntity != null)
                    {
                        // filter JSON string 
                        Dictionary<string, object> otherValues = null;
                        var FilterText = GetArgumentValue(context, 0) as string;
                        if (!string.IsNullOrEmpty(FilterText))
                        {
                            otherValues = (Dictionary<string, object>)(IDictionary<string, object>)JsonParser.ParseAsDictionary(FilterText);
                        }
                        if (resultEntity.EntityName == "renvaren_questionnaire")
                        {
                            UI.Questionnaire.QuestionnarePlayerForm.Show(resultEntity, null, false);
                        }
                        else
                        {
                            FormManager.Instance.ShowEditDialog(resultEntity, null,
                                otherValues);
                        }
                    }
                    break;
			}
			// Normal exit for every synchronous branch and for asynchronous branches whose request
			// completed immediately.
			context.CallStack.Pop();
			return null;
		}

        private string GetEntityName(ExecutionContext context)
        {
            // Reads the entity name from the sibling EntityName member of the path, so
            // account.@this becomes account.EntityName; a path without .@this is read as it is.
            return (string)context.GetVariable(SerializedVariable.Replace(".@this", ".EntityName"));
        }

        /// <summary>
        /// Registers a temporary EntityVariable typed with entityName under the step's variable
        /// name, before the calling branch writes to the .@this path beneath it.
        /// </summary>
        private void AddTempEntityVariable(ExecutionContext context, string entityName)
        {
            var dummyEntity = DynamicRepository.GetInstance(entityName);
            var ev = new EntityVariable();
            ev.EntityName = entityName;
            context.AddTempVariable(this.SerializedVariable, ev);
        }

        /// <summary>
        /// The variable must hold an IList of IReference; the party is added only when Contains
        /// reports it absent, and the same list is then stored back.
        /// </summary>
        private void AddParty(ExecutionContext context)
		{
			var partyList = (IList<IReference>)GetVariableValue(context);
			var party = GetPartyFromArgument(context, partyList);
			if (!partyList.Contains(party))
			{
				partyList.Add(party);
			}
			context.SetVariable(this.SerializedVariable, partyList);
		}

		/// <summary>
		/// Removes the party if the list has it; an absent party leaves the list as it was.
		/// </summary>
		private void RemoveParty(ExecutionContext context)
		{
			var partyList = (IList<IReference>)GetVariableValue(context);
			var party = GetPartyFromArgument(context, partyList);
			partyList.Remove(party);
			context.SetVariable(this.SerializedVariable, partyList);
		}

		/// <summary>
		/// A string argument is treated as an e-mail address only when the list is an
		/// ActivityPartyList, which builds the party from it; every other argument goes through
		/// GetReferenceFromArg.
		/// </summary>
		private IReference GetPartyFromArgument(ExecutionContext context, IList<IReference> partyList)
		{
			object argument = GetArgumentValue(context, 0);
			string email = argument as string;
			if (email != null)
			{
                var activityPartyList = partyList as ActivityPartyList;
                if(activityPartyList != null) {
                    return activityPartyList.CreateDirectFromEmail(email);
                }
			}
		    return GetReferenceFromArg(argument);
		}

	    /// <summary>
	    /// References pass through as they are; any other value must be an EntityVariable whose
	    /// PrimaryKey is a Guid, from which a new Reference with the same entity name and primary
	    /// name is built.
	    /// </summary>
	    private IReference GetReferenceFromArg(object arg)
	    {
            var reference = arg as IReference;
            if (reference == null)
            {
                var ev = (EntityVariable)arg;
                reference = new Reference((Guid)ev.PrimaryKey, ev.EntityName, ev.PrimaryName);
            }
	        return reference;
	    }

	    /// <summary>
	    /// Arguments 0 and 1 are converted to doubles and handed to Platform.GetLocationAsync, with
	    /// a callback that stores the new position and resumes the workflow. A null request means
	    /// location could not start: a localized error is shown, and false tells Execute to
	    /// continue synchronously.
	    /// </summary>
	    private bool UpdateGPS(ExecutionContext context)
		{
			double latitude = System.Convert.ToDouble(GetArgumentValue(context, 0));
			double longitude = System.Convert.ToDouble(GetArgumentValue(context, 1));
			var ea = context.ExternalActions;
			IDisposable req = Renvaren.UI.Platform.GetLocationAsync(() => ea.ShowLocalizedWait("Cmd.UpdateGPS"),
				(handle, newLatitude, newLongitude, error) =>
				{
					SetLatitudeLongitude(context, newLatitude, newLongitude, error);
					context.Execute();
				}, latitude, longitude);
			if (req == null)
			{
				ea.SayLocalizedText("ErrorGpsInit");
				return false;
			}
			return true;
		}

		private void Dispose(IDisposable o)
		{
			o.Dispose();
		}

		/// <summary>
		/// SerializedVariable holds two names split by a semicolon, latitude first, so lat;lon
		/// stores into lat and lon. On error nothing is stored and a localized message, with an
		/// English default, shows the error text.
		/// </summary>
		private void SetLatitudeLongitude(ExecutionContext context, double latitude, double longitude, string error)
		{
			if (string.IsNullOrEmpty(error))
			{
				string[] variables = SerializedVariable.Split(';');
				context.SetVariable(variables[0], latitude);
				context.SetVariable(variables[1], longitude);
			}
			else
			{
				var msg = Localization.GetTextOrDefault("Alert.FmtErrorGpsRead", "Error getting GPS: {0}");
				context.ExternalActions.SayText(string.Format(msg, error));
			}
		}

		private void Format(ExecutionContext context)
		{
			// Argument 0 is the composite format and argument 1 a List of strings; the format and
			// every argument that starts with @ are replaced by their localized text before
			// string.Format fills the placeholders.
			var format = (string)GetArgumentValue(context, 0);
			var arguments = (List<string>)GetArgumentValue(context, 1);
			format = GetLocalizedText(format);
			var localizedArguments = new string[arguments.Count];
			for (var index = 0; index < arguments.Count; ++index)
				localizedArguments[index] = GetLocalizedText(arguments[index]);
			var result = string.Format(format, localizedArguments);
			context.SetVariable(this.SerializedVariable, result);
		}

		private void FormatSingle(ExecutionContext context)
		{
			// With a reference argument the format may use {0} for the reference itself, {1} for
			// its Id and {2} for its entity name; otherwise only {0} is supplied, and a higher
			// placeholder makes string.Format throw a FormatException.
			var format = (string)GetArgumentValue(context, 0);
			var argument = GetArgumentValue(context, 1);
			format = GetLocalizedText(format);
			string result;
			var argumentAsRef = argument as IReference;
			if (argumentAsRef != null)
				result = string.Format(format, argument, argumentAsRef.Id, argumentAsRef.EntityName);
			else
				result = string.Format(format, argument);
			context.SetVariable(SerializedVariable, result);
		}

        private void FormatSpecial(ExecutionContext context)
        {
            // Outside braces, \n and \r become line breaks and a backslash before any other
            // character keeps it literally, so \{ gives a plain brace. {name} is replaced by the
            // variable's value in the current culture, {name:fmt} applies fmt, and
            // {name:fmt;lang=xx} also switches culture; {total:N2} with total 1234.5 gives
            // 1,234.50 in an English culture.
            var formatString = (string)GetArgumentValue(context, 0);
            var result = new StringBuilder();
            // startTag is the index just after an open brace, or -1 outside a tag; startFormat is
            // the index just after the first colon inside the tag, or -1.
            var startTag = -1;
            var startFormat = -1;
            var flagEscape = false;
            for (var i = 0; i < formatString.Length; i++)
            {
                var actualChar = formatString[i];
                if (startTag < 0)
                {
                    if (flagEscape)
                    {
                        if (actualChar == 'n') actualChar = '\n';
                        else if (actualChar == 'r') actualChar = '\r';
                        result.Append(actualChar);
                        flagEscape = false;
                    }
                    else if (actualChar == '\\')
                    {
                        flagEscape = true;
                    }
                    else if (actualChar == '{')
                    {
                        startTag = i + 1;
                    }
                    else result.Append(actualChar);
                }
                else if (actualChar == '}')
                {
                    // At a closing brace, the tag text between startTag and i is split at the
                    // first colon into the variable name and the format.
                    var format = "{0}";
                    string variable;
                    var culture = CultureInfo.CurrentCulture;
                    if (startFormat > 0)
                    {
                        variable = formatString.Substring(startTag, startFormat - startTag - 1);
                        format = formatString.Substring(startFormat, i - startFormat);
                        // A lang suffix counts only when some format text comes before it, since
                        // an index of 0 fails the test; N2;lang=de-DE gives format N2 and culture
                        // de-DE.
                        var sideIndex = format.IndexOf(";lang=", StringComparison.Ordinal);
                        if (sideIndex > 0)
                        {
                            sideIndex += 6;
                            // The culture name runs to the end of the format text.
                            var cultureName = format.Substring(sideIndex);
                            format = format.Substring(0, sideIndex - 6);
                            culture = new CultureInfo(cultureName);
                        }
                        // The bare format is wrapped into a composite item so that string.Format
                        // applies it to the value.
                        format = "{0:" + format + "}";
                    }
                    else
                    {
                        variable = formatString.Substring(startTag, i - startTag);
                    }
                    var value = context.GetVariable(variable);
                    var formattedValue = string.Format(culture, format, value);
                    result.Append(formattedValue);
                    // Resetting both markers returns to literal mode; text after a brace that is
                    // never closed is not appended.
                    startTag = -1;
                    startFormat = -1;
                }
                else if (actualChar == ':' && startFormat < 0)
                {
                    // Only the first colon splits the tag, so a format such as HH:mm keeps its own
                    // colon.
                    startFormat = i + 1;
                }
            }
            var finalStr = result.ToString();
            context.SetVariable(this.SerializedVariable, finalStr);
        }

        private void PatternIndexOf(ExecutionContext context)
        {
            var text = GetArgumentValueAsText(context, 0);
            var pattern = GetArgumentValueAsText(context, 1);
            // Argument 2 must be a boxed bool that selects case-sensitive or case-insensitive
            // current-culture search; a null text stores -1, as does a pattern that is not found.
            var caseSensitive = (bool)GetArgumentValue(context, 2);
	        var index = -1;
			if (text != null)
				index = text.IndexOf(pattern, caseSensitive ? StringComparison.CurrentCulture : StringComparison.CurrentCultureIgnoreCase);
			context.SetVariable(SerializedVariable, index);
        }

		private void SubString(ExecutionContext context)
		{
			// Takes at most argument 2 characters from argument 0, starting at argument 1; a
			// negative or too large length takes the rest. Hello with start 1 and length 10 gives
			// ello, start 5 gives an empty string, and start 6 or a null text gives null. Both
			// numbers must be boxed ints.
			var text = GetArgumentValueAsText(context, 0);
			int startIndex = (int)GetArgumentValue(context, 1),
				lenght = (int)GetArgumentValue(context, 2);

			string resultString = null;
			if (text != null && startIndex >= 0 && startIndex <= text.Length)
			{
				int availableDataLength = text.Length - startIndex;
				if (lenght < 0 || lenght > availableDataLength)
					lenght = availableDataLength;
				resultString = text.Substring(startIndex, lenght);
			}
			context.SetVariable(SerializedVariable, resultString);
		}

        public static string GetLocalizedText(string text)
        {
            string res;
            // Texts starting with @ are looked up in Localization.StringTable without the @, so
            // @Cmd.Ok looks up Cmd.Ok; null, empty, unprefixed or unknown texts are returned
            // unchanged, @ included.
            return !string.IsNullOrEmpty(text) &&
                   text[0] == '@' &&
                   Localization.StringTable.TryGetValue(text.Substring(1), out res)
                ? res
                : text;
        }

        private void GetItem(ExecutionContext context)
		{
			// Reads from the list in argument 0, not from the variable; an out-of-range index
			// stores the literal text out of range instead of throwing.
			List<string> arguments = (List<string>)GetArgumentValue(context, 0);
			int index = System.Convert.ToInt32(GetArgumentValue(context, 1));

			string result = "out of range";
			if (0 <= index && index < arguments.Count)
				result = arguments[index];
			context.SetVariable(SerializedVariable, result);
		}

		private void ClearItems(ExecutionContext context)
		{
			// Stores a new empty list instead of clearing the old one, so any other holder of the
			// old list keeps its items.
			List<string> list = new List<string>();
			context.SetVariable(SerializedVariable, list);
		}

		private void RemoveItem(ExecutionContext context)
		{
			List<string> arguments = (List<string>)GetVariableValue(context);
			int index = System.Convert.ToInt32(GetArgumentValue(context, 0));

			// The index is clamped to the list: with three items, 7 removes the last one and -2
			// the first; an empty list is left as it is.
			if (arguments.Count > 0)
			{
				if (index >= arguments.Count)
					index = arguments.Count - 1;
				else
					if (0 > index)
						index = 0;

				arguments.RemoveAt(index);
			}
			context.SetVariable(SerializedVariable, arguments);
		}

		private void AddItem(ExecutionContext context, bool isIndexSet)
		{
			List<string> arguments = (List<string>)GetVariableValue(context);
			string item = GetArgumentValueAsText(context, 0);
			// A null item is stored as an empty string. For inserts, an index at or past the end
			// appends and a negative index inserts at the front, so the index never causes a range
			// error.
			item = item == null ? "" : item;

			if (!isIndexSet)
			{
				arguments.Add(item);
			}
			else
			{
				int index = System.Convert.ToInt32(GetArgumentValue(context, 1));
				if (index >= arguments.Count)
					arguments.Add(item);
				else if (0 > index)
				{
					index = 0;
					arguments.Insert(index, item);
				}
				else
					arguments.Insert(index, item);
			}

			context.SetVariable(SerializedVariable, arguments);
		}

		private void DateTimeFunction(ExecutionContext context, Function function)
		{
			var date = (DateTime)GetArgumentValue(context, 0);
			// Convert.ToInt32 rounds the amount to a whole number before use, so 1.5 days adds 2
			// days; weeks are added as seven days each.
			int argValue = System.Convert.ToInt32(GetArgumentValue(context, 1));
			DateTime time = DateTime.Now;

			switch (function)
			{
				case Function.AddMinutes:
					time = date.AddMinutes(argValue);
					break;
				case Function.AddHours:
					time = date.AddHours(argValue);
					break;
				case Function.AddDays:
					time = date.AddDays(argValue);
					break;
				case Function.AddWeeks:
					time = date.AddDays(argValue * 7);
					break;
				case Function.AddMonths:
					time = date.AddMonths(argValue);
					break;
				case Function.AddYears:
					time = date.AddYears(argValue);
					break;
			}
			context.SetVariable(SerializedVariable, time);
		}

		private void GetDateTimePart(ExecutionContext context)
		{
			var time = (DateTime)GetArgumentValue(context, 0);
			// Argument 1 picks the part: 0 year, 1 month, 2 day, 3 hour, 4 minute, 5 second, 6 day
			// of week with Sunday as 0, and 7 week of year under the configured CalendarWeekRule;
			// any other code stores 0.
			int argValue = System.Convert.ToInt32(GetArgumentValue(context, 1));

			int result = 0;
			switch (argValue)
			{
				case 0:
					result = time.Year;
					break;
				case 1:
					result = time.Month;
					break;
				case 2:
					result = time.Day;
					break;
				case 3:
					result = time.Hour;
					break;
				case 4:
					result = time.Minute;
					break;
				case 5:
					result = time.Second;
					break;
				case 6:
					result = (int)time.DayOfWeek;
					break;
				case 7:
					result = time.GetWeekOfYear(Configuration.Instance.Settings.CalendarWeekRule);
					break;
			}
			context.SetVariable(SerializedVariable, result);
		}

		private void CalculateTimeDifference(ExecutionContext context)
		{
			CrmType type = context.GetVariableType(SerializedVariable);
			var earlierTime = (DateTime)GetArgumentValue(context, 0);
			var laterTime = (DateTime)GetArgumentValue(context, 1);
			int argValue = System.Convert.ToInt32(GetArgumentValue(context, 2));

			// Subtracts argument 0 from argument 1, so a second argument earlier than the first
			// gives a negative result. Argument 2 picks minutes, hours or days, and any other code
			// leaves the variable unchanged.
			TimeSpan timeSpan = laterTime.Subtract(earlierTime);
			switch (argValue)
			{
				case 0: //minutes
					{
						// Integer targets receive the total, truncated to a whole number. For
						// example, a 90-minute span gives 90. Hours and days work the same way.
						if (type == CrmType.Integer || type == CrmType.BigInt)
							context.SetVariable(SerializedVariable, (int)timeSpan.TotalMinutes);
						else
							context.SetVariable(SerializedVariable, timeSpan.TotalMinutes);
					}
					break;
				case 1: //hours
					{
						if (type == CrmType.Integer || type == CrmType.BigInt)
							context.SetVariable(SerializedVariable, (int)timeSpan.TotalHours);
						else
							context.SetVariable(SerializedVariable, timeSpan.TotalHours);
					}
					break;
				case 2: //days
					{
						// TimeSpan.Days is the whole-day part, so 36 hours gives 1 for integer
						// targets and 1.5 for other targets.
						if (type == CrmType.Integer || type == CrmType.BigInt)
							context.SetVariable(SerializedVariable, timeSpan.Days);
						else
							context.SetVariable(SerializedVariable, timeSpan.TotalDays);
					}
					break;
			}
		}

		private void MathFunction(ExecutionContext context, Function funcType)
		{
			// Arithmetic runs in the broadest of the two argument types and the target's type, as
			// GetBroadestNumberType picks it, and CastResult then converts the result back to the
			// target's type. Integer division truncates, so 7 / 2 gives 3; a zero divisor throws
			// for Integer, Money and Decimal, while Double gives infinity or NaN.
			var broadestArgType = GetBroadestNumberType(GetArgumentType(context, 0), GetArgumentType(context, 1));
			broadestArgType = GetBroadestNumberType(GetVariableType(context), broadestArgType);

			object result = null;
			var arg1 = GetArgumentValue(context, 0);
			var arg2 = GetArgumentValue(context, 1);
			// A broadest type outside these cases leaves result null, which CastResult turns into
			// zero.
			switch (broadestArgType)
			{
				case CrmType.Integer:
					int int1 = System.Convert.ToInt32(arg1);
					int int2 = System.Convert.ToInt32(arg2);
					if (funcType == Function.Addition) result = int1 + int2;
					else if (funcType == Function.Difference) result = int1 - int2;
					else if (funcType == Function.Multiplication) result = int1 * int2;
					else result = int1 / int2;
					break;
				case CrmType.Double:
					// Text arguments are parsed with the invariant culture, so they must use a dot
					// as the decimal separator, as in 1.5.
					Double double1 = System.Convert.ToDouble(arg1, CultureInfo.InvariantCulture);
					Double double2 = System.Convert.ToDouble(arg2, CultureInfo.InvariantCulture);
					if (funcType == Function.Addition) result = double1 + double2;
					else if (funcType == Function.Difference) result = double1 - double2;
					else if (funcType == Function.Multiplication) result = double1 * double2;
					else result = double1 / double2;
					break;
				case CrmType.Money:
				case CrmType.Decimal:
					decimal decimal1 = System.Convert.ToDecimal(arg1, CultureInfo.InvariantCulture);
					decimal decimal2 = System.Convert.ToDecimal(arg2, CultureInfo.InvariantCulture);
					if (funcType == Function.Addition) result = decimal1 + decimal2;
					else if (funcType == Function.Difference) result = decimal1 - decimal2;
					else if (funcType == Function.Multiplication) result = decimal1 * decimal2;
					else result = decimal1 / decimal2;
					break;
			}

			CrmType resultType = GetVariableType(context);
			context.SetVariable(SerializedVariable, CastResult(result, resultType));
		}

		private object CastResult(object value, CrmType varType)
		{
			// Returns decimal for Money and Decimal, double for Double, and int for every other
			// type; the int conversion rounds to even, so 2.5 becomes 2 and 3.5 becomes 4.
			if(varType == CrmType.Money || varType == CrmType.Decimal)
				return System.Convert.ToDecimal(value, CultureInfo.InvariantCulture);
			if(varType == CrmType.Double)
				return System.Convert.ToDouble(value, CultureInfo.InvariantCulture);
			return System.Convert.ToInt32(value);
		}

		private void Append(ExecutionContext context, bool toStart)
		{
			// The variable's value and argument 0 are joined as text, and a null on either side
			// adds nothing; the stored result is a string even if the variable held another type.
			object result = GetVariableValue(context);
			string append = GetArgumentValueAsText(context, 0);

			if (toStart)
				result = append + result;
			else
				result = result + append;

			context.SetVariable(SerializedVariable, result);
		}

		private void Concat(ExecutionContext context, int argCount)
		{
			// Null arguments add nothing, and the two-argument form uses a null third part.
			string arg1 = GetArgumentValueAsText(context, 0);
			string arg2 = GetArgumentValueAsText(context, 1);
			string arg3 = argCount == 3 ? GetArgumentValueAsText(context, 2) : null;

			string result = arg1 + arg2 + arg3;

			context.SetVariable(SerializedVariable, result);
		}

		private static object Conversion(CrmType varType, object argValue)
		{
			// Converts the argument to the CLR type for varType with invariant-culture rules;
			// types not listed here give null.
			object result = null;
			switch (varType)
			{
				case CrmType.Boolean:
					// Values whose text is 1 or 0 map to true and false before the general
					// conversion, which accepts texts such as true or False.
					if (argValue.ToString() == "1")
						result = true;
					else
						if (argValue.ToString() == "0")
							result = false;
						else
							result = System.Convert.ChangeType(argValue, typeof(bool), CultureInfo.InvariantCulture);
					break;
				case CrmType.Integer:
					// Going through double lets texts with decimals convert: 2.5 becomes 2 and 3.7
					// becomes 4, since the double-to-int step rounds to even.
					double resultDouble = System.Convert.ToDouble(argValue.ToString(), CultureInfo.InvariantCulture);
					argValue = resultDouble;
					result = System.Convert.ChangeType(argValue, typeof(int), CultureInfo.InvariantCulture);
					break;
				case CrmType.Double:
					result = System.Convert.ChangeType(argValue, typeof(double), CultureInfo.InvariantCulture);
					break;
				case CrmType.Money:
				case CrmType.Decimal:
					result = System.Convert.ChangeType(argValue, typeof(decimal), CultureInfo.InvariantCulture);
					break;
				case CrmType.DateTime:
					// The converted value is turned into local time, and ToLocalTime treats a
					// DateTime whose Kind is not Local as UTC.
					result = ((DateTime)System.Convert.ChangeType(argValue, typeof(DateTime), CultureInfo.InvariantCulture)).ToLocalTime();
					break;
			}
			return result;
		}
	}
}
