/*
 * Runs a workflow program, a list of steps executed in order from InstructionPointer against named
 * variables. A step can return AsyncResult to suspend the run until asynchronous work resumes it.
 * Variables are resolved by dotted paths, first from the input set and then from temp variables.
 * Helper methods called by steps provide localization, formatting, party lists and record loading.
 * When asynchronous loads or functions finish, they pop CallStack and call Execute again, so the
 * program continues from the saved pointer. SetInputVariables must run before any variable lookup,
 * and Program must be set before Execute.
 */
using System;
using System.Text;
using System.Collections.Generic;

using MobileCrm.Data;
using MobileCrm.Data.FetchXml;
using Renvaren.Data;
using Renvaren.UI;

namespace MobileCrm.UI.Workflow
{
    public class ExecutionContext
    {
        /// <summary>
        /// Sentinel compared by reference: a step that returns this exact object makes Execute
        /// suspend.
        /// </summary>
        internal static object AsyncResult = new object();

        /// <summary>
        /// Input variables, searched before TempVariable.
        /// </summary>
        private Dictionary<string, IVariable> Variable;

        public Dictionary<string, IVariable> TempVariable { get; set; }

        public int InstructionPointer { get; set; }

        public List<Step> Program { get; set; }

        /// <summary>
        /// True once the pointer has passed the last step; an empty program counts as completed.
        /// </summary>
        public bool IsCompleted { get { return InstructionPointer >= Program.Count; } }

        public bool IsAsync { get; set; }

        public Action<object, bool> CompletedCallback { get; set; }

        public string EntityName { get; private set; }

        /// <summary>
        /// Popped by ExecuteFunction when its function suspends and by ResumeAfterAsync before
        /// resuming.
        /// </summary>
        public Stack<Step> CallStack { get; private set; }

        public ExecutionContext(string entityName)
        {
            CallStack = new Stack<Step>();

            EntityName = entityName;
            TempVariable = new Dictionary<string, IVariable>();
        }

        public void AddTempVariable(string name, IVariable variable)
        {
            // Indexer assignment, so a later variable with the same name replaces the earlier one.
            TempVariable[name] = variable;
        }

        public void SetInputVariables(Dictionary<string, IVariable> inputVariables)
        {
            Variable = inputVariables;
        }

        /// <summary>
        /// Returns null when suspended, true when all remaining steps ran, and false when a step
        /// threw; only the true and false outcomes reach CompletedCallback.
        /// </summary>
        public bool? Execute()
        {
            bool result = true;

            try
            {
                while (InstructionPointer < Program.Count)
                {
                    // The pointer advances before the step runs, so a resumed run continues at the
                    // next step, and a step that sets InstructionPointer overrides the increment.
                    var r = Program[InstructionPointer++].Execute(this);

                    if (r == AsyncResult)
                    {
                        IsAsync = true;
                        return null;
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception stops the run at the failing step; it is logged with this context
                // and the result becomes false.
                Engine.Log(ex, "ExecutionError", this);

                result = false;
            }

            var callback = this.CompletedCallback;
            if (callback != null)
            {
                callback(this, result);
            }

            return result;
        }

        public IExternalActions ExternalActions { get; set; }

        public object GetVariable(string path)
        {
            string[] ss;
            // GetVariable, GetVariableType and SetVariable all find the root by the first segment
            // and pass the whole segment array, root included, to that variable.
            return FindVariable(path, out ss).GetValue(ss);
        }

        public CrmType GetVariableType(string path)
        {
            string[] ss;
            return FindVariable(path, out ss).GetValueType(ss);
        }

        public void SetVariable(string path, object value)
        {
            string[] ss;
            FindVariable(path, out ss).SetValue(ss, value);
        }

        private IVariable FindVariable(string path, out string[] s)
        {
            if (string.IsNullOrEmpty(path))
                throw new InvalidOperationException("Invalid variable path '" + path + "'");

            s = SplitVariable(path);

            string name = s[0];

            IVariable variable;
            // Input variables take precedence: a temp variable of the same name is reached only
            // when the input set lacks the name.
            if (!Variable.TryGetValue(name, out variable) && !TempVariable.TryGetValue(name, out variable))
                throw new InvalidOperationException("Variable not found '" + path + "'");

            // A name that is found but maps to null throws instead of returning.
            if (variable == null)
                throw new NullReferenceException("Variable '" + name + "' is null, when referencing path '" + path + "'");

            return variable;
        }

        /// <summary>
        /// Splits on dots outside parentheses. A '(' at the start of a segment opens a group whose
        /// parentheses are dropped and whose dots are kept, so "a.(b.c).d" gives "a", "b.c", "d". A
        /// '(' inside a segment stays literal, as in "f(x)". "a..b" keeps an empty middle segment,
        /// while a trailing dot adds none.
        /// </summary>
        static string[] SplitVariable(string path)
        {
            var rawList = new List<string>();

            var buffer = new StringBuilder();

            int parCount = 0;

            foreach (var c in path)
            {

                if (c == '(' && buffer.Length == 0)
                {
                    parCount++;
                }
                else if (parCount > 0 && c == ')')
                {
                    parCount--;
                }
                else if (parCount == 0 && c == '.')
                {
                    rawList.Add(buffer.ToString());
                    buffer.Length = 0;
                }
                else
                {
                    buffer.Append(c);
                }
            }

            if (buffer.Length > 0)
                rawList.Add(buffer.ToString());

            return rawList.ToArray();
        }

        /// <summary>
        /// When set, step names in logs list the function arguments.
        /// </summary>
        public static bool LogFunctionStepArguments { get; set; }

        public virtual object ParseReferenceText(string text)
        {
            return Reference.ParseText(text);
        }

        public virtual string GetLocalizedText(string text)
        {
            return FunctionStep.GetLocalizedText(text);
        }

        /// <summary>
        /// Week numbering follows the configured CalendarWeekRule.
        /// </summary>
        public virtual int GetWeekOfYear(DateTime date)
        {
            return date.GetWeekOfYear(Configuration.Instance.Settings.CalendarWeekRule);
        }

        public void TrySayText(string text)
        {
            // Does nothing when no external actions are set.
            if (ExternalActions != null)
                ExternalActions.SayText(text);
        }

        public void TryShowToast(string text)
        {
            if (FormFactory.ShowToastInfo != null)
                FormFactory.ShowToastInfo(text, null);
        }

        /// <summary>
        /// The display text of a picklist variable's value: its ".formatted" sub-path, else the
        /// localized "entity.field.value" label.
        /// </summary>
        public virtual object GetPicklistVariableValue(string varName, object value)
        {
            try
            {
                // Only a dotted name tries its ".formatted" sub-path, and a non-string result
                // there gives an empty string. An exception, or a name without a dot, falls
                // through to the localized label.
                if (varName.IndexOf('.') > 0)
                    return GetVariable(varName + ".formatted") as string ?? string.Empty;
            }
            catch
            {
            }
            // Every "Entity" in the name becomes EntityName, e.g. "Entity.status" with value 2 on
            // entity account looks up "account.status.2".
            return Localization.Get(varName.Replace("Entity", EntityName) + "." + value);
        }

        public virtual string FormatSingle(string format, object argument)
        {
            format = GetLocalizedText(format);
            var reference = argument as IReference;
            // A reference also supplies its id as {1} and its entity name as {2}; other values
            // fill only {0}.
            return reference != null ? string.Format(format, argument, reference.Id, reference.EntityName) : string.Format(format, argument);
        }

        public virtual object CreateActivityPartyInstance(object value)
        {
            var reference = value as IReference;
            // A single reference is wrapped in a one-item list; anything else is returned
            // unchanged.
            return reference != null ? new List<IReference> { reference } : value;
        }

        public virtual void AddParty(ExpressionStep step, object argument)
        {
            // The list is read, changed in place and assigned back to the same path; adding a
            // party already present by the list's equality leaves it unchanged.
            var partyList = (IList<IReference>)GetVariable(step.SerializedVariable);
            var party = GetParty(argument, partyList);
            if (!partyList.Contains(party))
                partyList.Add(party);
            SetVariable(step.SerializedVariable, partyList);
        }

        public virtual void RemoveParty(ExpressionStep step, object argument)
        {
            var partyList = (IList<IReference>)GetVariable(step.SerializedVariable);
            partyList.Remove(GetParty(argument, partyList));
            SetVariable(step.SerializedVariable, partyList);
        }

        static IReference GetParty(object argument, IList<IReference> partyList)
        {
            var email = argument as string;
            var activityPartyList = partyList as ActivityPartyList;
            if (email != null && activityPartyList != null)
                return activityPartyList.CreateDirectFromEmail(email);
            var reference = argument as IReference;
            if (reference == null)
            {
                var ev = (EntityVariable)argument;
                reference = new Reference((Guid)ev.PrimaryKey, ev.EntityName, ev.PrimaryName);
            }
            return reference;
        }

        public virtual void AddTempEntityVariable(string entityName, string variableName)
        {
            DynamicRepository.GetInstance(entityName);
            // Replaces any temp variable already registered under variableName.
            AddTempVariable(variableName, new EntityVariable { EntityName = entityName });
        }

        /// <summary>
        /// Loads the referenced record into path; false when the load goes on asynchronously (the
        /// calling step is then popped and execution resumed when it ends).
        /// </summary>
        public virtual bool LoadReference(string entityName, string path, object value)
        {
            var reference = value as IReference;
            // A null value, or a reference to a different entity, clears path and completes
            // synchronously.
            if (reference == null || reference.EntityName != entityName)
            {
                SetVariable(path, null);
                return true;
            }
            var ea = ExternalActions;
            var repository = DynamicRepository.GetInstance(entityName);
            // A copy obtained from the repository avoids a load; a load starts only when no copy
            // is returned.
            var copy = repository.TryCopy(reference);
            if (copy != null)
            {
                SetVariable(path, copy);
                return true;
            }
            IDisposable req = null;
            // req is still null while LoadInstanceById runs, so a callback invoked during the call
            // does not resume. A returned request makes this method return false, and the later
            // callback then pops the call stack and continues Execute. The path gets whatever
            // entity the callback receives, even after an error is reported.
            req = repository.LoadInstanceById(Configuration.Instance.IsOnline, reference.Id, (entity, ex) =>
            {
                if (ex != null && ea != null)
                    ea.SayError(ex);
                SetVariable(path, entity);
                ResumeAfterAsync(req != null);
            }, () => ea != null ? ea.ShowLocalizedWait("Msg.Loading") : null);
            return req == null;
        }

        /// <summary>
        /// Loads the first record of the fetch (XML text) into path, or a new instance when no
        /// fetch is given; false when the load goes on asynchronously.
        /// </summary>
        public virtual bool LoadFetch(string entityName, string fetchText, string path)
        {
            var repository = DynamicRepository.GetInstance(entityName);
            // Without fetch XML, a new instance carrying the current online state is assigned
            // synchronously.
            if (fetchText == null)
            {
                var entity = repository.CreateNewInstance();
                entity.IsOnline = Configuration.Instance.IsOnline;
                SetVariable(path, entity);
                return true;
            }
            var fetch = Fetch.Deserialize(fetchText);
            // The fetch reuses the repository's attribute list, and its macros are resolved
            // through GetVariable, so they can name workflow variables by path.
            fetch.Entity.Attributes = repository.Fetch.Entity.Attributes;
            fetch.Entity.ApplyMacros(GetVariable);
            var ea = ExternalActions;
            IDisposable req = null;
            // Same synchronous-or-resume handling as in LoadReference.
            req = repository.LoadSingle(Configuration.Instance.IsOnline, fetch, (entity, ex) =>
            {
                if (ex != null && ea != null)
                    ea.SayError(ex);
                SetVariable(path, entity);
                ResumeAfterAsync(req != null);
            }, () => ea != null ? ea.ShowLocalizedWait("Msg.Loading") : null);
            return req == null;
        }

        /// <summary>
        /// Runs the functions the step itself does not handle (save, delete, message box,
        /// aggregates, forms...) as the application's own function step; false when it goes on
        /// asynchronously.
        /// </summary>
        public virtual bool ExecuteFunction(Renvaren.Workflow.FunctionStep step)
        {
            // Copies the serialized function, variable and arguments into the application's
            // FunctionStep and runs it with this context.
            var appStep = new FunctionStep { SerializedFunction = step.SerializedFunction, SerializedVariable = step.SerializedVariable, SerializedArguments = step.SerializedArguments };
            if (appStep.Execute(this) != AsyncResult)
                return true;
            // When the function suspends, its call stack entry is popped here, and false tells the
            // caller that the work continues asynchronously.
            CallStack.Pop();
            return false;
        }

        void ResumeAfterAsync(bool wasAsync)
        {
            // A callback delivered during the starting call needs no resume; otherwise the stack
            // entry is popped and Execute continues from InstructionPointer.
            if (!wasAsync)
                return;
            CallStack.Pop();
            Execute();
        }
    }
}
