/*
 * Accumulates per-workflow run counts and durations, keyed by host, entity, host component and
 * workflow name, and hands them to a logging callback on a background task. Track finds or creates
 * an ExecutionInfo under a lock, then adds the run's time with interlocked operations outside it.
 * Flush snapshots and empties the dictionary under the same lock, then logs each entry with JSON
 * stats computed from its workflow step tree. The static helpers swap a tracker held by reference:
 * flush it, null it, and build a replacement that writes to UsageLogger, reporting their own
 * errors through a static once-only flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using MobileCrm.Data.Logging.Usage;
using Renvaren.Workflow;

namespace MobileCrm.UI.Workflow
{
    public sealed class UsageTracker
    {
        /// <summary>
        /// Null callbacks throw at once; the host component name is shortened to at most 40
        /// characters, and null becomes an empty string.
        /// </summary>
        internal UsageTracker(Action<string, long?, string, string> logWorkflowOperation, Action<Exception> logException, string hostComponentName)
        {
            _logWorkflowOperation = (logWorkflowOperation ?? throw new ArgumentNullException("logWorkflowOperation"));
            _logException = (logException ?? throw new ArgumentNullException("logException"));
            _hostComponentName = UsageTracker.GetShortName(hostComponentName);
        }

        public void Track(MobileCrmExecutionContext context, int timeTaken)
        {
            try
            {
                // The key joins full names, except the host component name, which is already
                // shortened, so contexts differing past the 40th character still get separate
                // entries even though their stored names may match.
                string key = context.Info.Host + "." + context.EntityName + "." + this._hostComponentName + "." + context.Info.Name;
                UsageTracker.ExecutionInfo executionInfo;
                object @lock = this._lock;
                lock (@lock)
                {
                    if (!this._infos.TryGetValue(key, out executionInfo))
                    {
                        executionInfo = new UsageTracker.ExecutionInfo(context, this._hostComponentName);
                        this._infos.Add(key, executionInfo);
                    }
                }

                // Runs outside the lock; the interlocked adds keep concurrent Track calls on the
                // same entry from losing counts.
                executionInfo.IncrementUsage(timeTaken);
            }
            catch (Exception ex)
            {
                // Failures such as a null context or missing Info are reported here and never
                // reach the caller.
                this._logException(ex);
            }
        }

        public void Flush()
        {
            try
            {
                UsageTracker.ExecutionInfo[] infosCopy;
                object @lock = this._lock;
                lock (@lock)
                {
                    // An empty tracker returns early, so no background task is started.
                    if (this._infos.Count == 0)
                    {
                        return;
                    }
                    // Copying and clearing under the lock lets logging happen without holding it,
                    // and later Track calls start fresh entries for the next interval.
                    infosCopy = this._infos.Values.ToArray<UsageTracker.ExecutionInfo>();
                    this._infos.Clear();
                }

                // Flush returns before any entry is logged; exceptions thrown by the logging
                // callback are routed to _logException by SafeRunAsync.
                this.SafeRunAsync(delegate
                {
                    infosCopy.ForEach(i =>
                    {
                        // TimeTaken is the total for the interval, while the JSON carries the
                        // per-run average.
                        this._logWorkflowOperation(i.WorkflowName, new long?(i.TimeTaken), i.CalculateJsonStats(), i.EntityName);
                    });
                });
            }
            catch (Exception ex)
            {
                this._logException(ex);
            }
        }

        /// <summary>
        /// If building the new tracker throws, the caller's variable stays null, because
        /// FlushAndClear has already cleared it.
        /// </summary>
        public static void FlushAndCreateNew(ref UsageTracker workflowUsageTracker, string hostComponentName = null)
        {
            try
            {
                UsageTracker.FlushAndClear(ref workflowUsageTracker);
                workflowUsageTracker = new UsageTracker(delegate (string actionName, long? duration, string context, string entity)
                {
                    // Every tracker made here logs under the CompanionApp category.
                    UsageLogger.LogServiceOperation(UsageEventCategory.CompanionApp, actionName, duration, context, entity);
                }, new Action<Exception>(UsageTracker.TryLogFirstAppError), hostComponentName);
            }
            catch (Exception ex)
            {
                UsageTracker.TryLogFirstAppError(ex);
            }
        }

        public static void FlushAndClear(ref UsageTracker workflowUsageTracker)
        {
            try
            {
                UsageTracker usageTracker = workflowUsageTracker;
                if (usageTracker != null)
                {
                    usageTracker.Flush();
                    // Cleared only after Flush, which catches its own errors, so a non-null
                    // tracker is normally nulled.
                    workflowUsageTracker = null;
                }
            }
            catch (Exception ex)
            {
                UsageTracker.TryLogFirstAppError(ex);
            }
        }

        /// <summary>
        /// The flag is static and never reset, so after the first logged error every later one from
        /// any tracker is dropped.
        /// </summary>
        private static void TryLogFirstAppError(Exception ex)
        {
            if (!UsageTracker._wasExceptionLogged)
            {
                ex.Log(false);
                UsageTracker._wasExceptionLogged = true;
            }
        }

        private void SafeRunAsync(Action action)
        {
            Task.Run(delegate
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    this._logException(ex);
                }
            });
        }

        private static string GetShortName(string name)
        {
            if (name == null)
            {
                return string.Empty;
            }
            if (name.Length <= 40)
            {
                return name;
            }
            // Taking the remainder before Math.Abs keeps the value under 1000000, so Abs cannot
            // overflow. For a 50-character name with suffix 123456, 33 characters are kept, plus
            // "~" and six digits, giving exactly 40. String hash codes are not guaranteed stable
            // across processes, so the suffix may differ between runs.
            string arg = Math.Abs(name.GetHashCode() % 1000000).ToString();
            return name.Substring(0, 40 - 1 - arg.Length) + "~" + arg;
        }

        private readonly Action<string, long?, string, string> _logWorkflowOperation;
        private readonly string _hostComponentName;
        private readonly Action<Exception> _logException;
        /// <summary>
        /// Read and written only while holding _lock.
        /// </summary>
        private readonly Dictionary<string, UsageTracker.ExecutionInfo> _infos = new Dictionary<string, UsageTracker.ExecutionInfo>();
        private readonly object _lock = new object();
        private static bool _wasExceptionLogged;

        /// <summary>
        /// The names, variable count and program are taken from the first context seen for a key;
        /// later runs under that key only add to the counters.
        /// </summary>
        private class ExecutionInfo
        {
            internal ExecutionInfo(MobileCrmExecutionContext context, string hostComponentName)
            {
                string shortName = UsageTracker.GetShortName(context.Info.Name);
                string shortName2 = UsageTracker.GetShortName(context.EntityName);
                string shortName3 = UsageTracker.GetShortName(context.Info.Host.ToString());
                this.WorkflowName = shortName3 + "." + shortName;
                this.EntityName = shortName2;
                this._hostComponentName = hostComponentName;
                // A null TempVariable counts as zero variables.
                this._variablesCount = context.TempVariable?.Count ?? 0;
                this._program = context.Program;
            }
            internal string WorkflowName { get; }

            internal string EntityName { get; }

            internal long TimeTaken
            {
                get
                {
                    return this._timeTaken;
                }
            }

            internal void IncrementUsage(long timeTaken)
            {
                Interlocked.Add(ref this._runCount, 1);
                Interlocked.Add(ref this._timeTaken, timeTaken);
            }

            internal string CalculateJsonStats()
            {
                this.CalculateProgramStats();
                // Integer division truncates: 3 runs totalling 100 gives 33; zero runs gives 0
                // instead of dividing by zero.
                long avgTimeTakenMs = (this._runCount == 0) ? 0L : (this._timeTaken / (long)this._runCount);
                // The anonymous type's property names become the JSON keys.
                var asc = new
                {
                    name = this._hostComponentName,
                    ifCount = this._ifCount,
                    ifMaxDepth = this._ifMaxDepth,
                    runCount = this._runCount,
                    stepCount = this._stepCount,
                    avgTimeTakenMs = avgTimeTakenMs,
                    variablesCount = this._variablesCount
                };
                return JsonSerializer.Serialize(asc);
            }

            public override string ToString()
            {
                return this.WorkflowName + "." + this.EntityName + "=" + this.CalculateJsonStats();
            }

            private void CalculateProgramStats()
            {
                List<Step> program = this._program;
                // Without a program the step and branch counts stay at their default of zero.
                if (program == null)
                {
                    return;
                }

                int ifCount = 0;
                int ifMaxDepth = 0;
                int stepCount = 0;
                // Every step is counted, containers included; only a Branch deepens the level,
                // while a StepCollection is walked at the same depth. For [A, Branch[B,
                // Branch[C]]] this gives stepCount 5, ifCount 2 and ifMaxDepth 2.
                void TraverseSteps(List<Step> steps, int currentDepth)
                {
                    foreach (Step step in steps)
                    {
                        stepCount++;
                        // Branch is tested first, so a step matching both types is counted as a
                        // branch.
                        if (step is Branch branch)
                        {
                            ifCount++;
                            ifMaxDepth = Math.Max(ifMaxDepth, currentDepth + 1);
                            TraverseSteps(branch.Steps, currentDepth + 1);
                        }
                        else if (step is StepCollection stepCollection)
                        {
                            TraverseSteps(stepCollection.Steps, currentDepth);
                        }
                    }
                }
                TraverseSteps(program, 0);
                // The stats are recomputed on every call and overwrite the previous results.
                this._ifCount = ifCount;
                this._ifMaxDepth = ifMaxDepth;
                this._stepCount = stepCount;
            }

            private readonly string _hostComponentName;

            private readonly int _variablesCount;

            private readonly List<Step> _program;

            private int _stepCount;

            private int _ifCount;

            private int _ifMaxDepth;

            private long _timeTaken;

            private int _runCount;

            [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
            internal struct asc
            {
                public int stepCount;
                public int ifCount;
                public int ifMaxDepth;
            }
        }
    }
}
