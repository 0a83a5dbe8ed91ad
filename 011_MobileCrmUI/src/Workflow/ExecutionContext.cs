using System;
using System.Text;
using System.Collections.Generic;

using MobileCrm.Data;

namespace MobileCrm.UI.Workflow
{
    /// <summary>
    /// Runs a list of workflow steps in order, pausing when a step returns AsyncResult and
    /// reporting completion through CompletedCallback.
    /// </summary>
    public class ExecutionContext
    {
        /// <summary>
        /// Marker object; steps return this exact instance to signal an asynchronous pause,
        /// compared by reference.
        /// </summary>
        internal static object AsyncResult = new object();

        private Dictionary<string, IVariable> Variable;

        public Dictionary<string, IVariable> TempVariable { get; set; }

        public int InstructionPointer { get; set; }

        public List<Step> Program { get; set; }

        public bool IsCompleted { get { return InstructionPointer >= Program.Count; } }

        public bool IsAsync { get; set; }

        public Action<object, bool> CompletedCallback { get; set; }

        public string EntityName { get; private set; }

        public Stack<Step> CallStack { get; private set; }

        public ExecutionContext(string entityName)
        {
            CallStack = new Stack<Step>();

            EntityName = entityName;
            TempVariable = new Dictionary<string, IVariable>();
        }

        public void AddTempVariable(string name, IVariable variable)
        {
            TempVariable[name] = variable;
        }

        public void SetInputVariables(Dictionary<string, IVariable> inputVariables)
        {
            Variable = inputVariables;
        }

        /// <summary>
        /// Returns null when paused on an async step (callback not called), true when all steps
        /// ran, false on an exception. The pointer advances before each step runs, so calling again
        /// resumes at the next step.
        /// </summary>
        public bool? Execute()
        {
            bool result = true;

            try
            {
                while (InstructionPointer < Program.Count)
                {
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
                // Any step failure stops execution and is logged; the callback still runs with
                // false.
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
            // Input variables are searched before temp variables, so an input shadows a temp of
            // the same name. SetInputVariables must be called first.
            if (!Variable.TryGetValue(name, out variable) && !TempVariable.TryGetValue(name, out variable))
                throw new InvalidOperationException("Variable not found '" + path + "'");

            if (variable == null)
                throw new NullReferenceException("Variable '" + name + "' is null, when referencing path '" + path + "'");

            return variable;
        }

        /// <summary>
        /// Splits on dots outside parentheses; a '(' only opens a group at the start of a segment,
        /// and parentheses are dropped. E.g. "a.(b.c).d" gives ["a", "b.c", "d"].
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

            // A trailing dot leaves no empty final segment, but consecutive dots do give empty
            // segments.
            if (buffer.Length > 0)
                rawList.Add(buffer.ToString());

            return rawList.ToArray();
        }
    }
}
