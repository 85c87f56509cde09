/*
 * Groups tasks by stage and reorders them by simulating their execution. Tasks are added per stage
 * or merged from another sequence; Optimize then builds one VirtualBritetix from a template and
 * runs the Retry, Pre, Main and Post stages in that order against it, so each stage is tested
 * against the state left by the earlier ones. Each stage repeatedly picks the best executable task
 * by TaskComparer, starts it on the shared virtual state and continues; tasks that cannot be
 * placed are returned with their rejection reasons. The Pre stage also orders uninstall tasks by
 * dependencies and places same-application backups ahead of each.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Quavavo.Britetix.State;

namespace Quavavo.Britetix.Tasks {
    public sealed class TaskSequence {
        /// <summary>
        /// One list per Stage value; the order within a list is the execution order once Optimize
        /// has run.
        /// </summary>
        private readonly Dictionary<Stage, List<AbstractTask>> _stages;

        public TaskSequence() {
            // Creates an empty list for every defined Stage, so Add and the indexer never miss a
            // key for a defined value.
            _stages = Enum.GetValues(typeof(Stage)).Cast<Stage>().ToDictionary(key => key, value => new List<AbstractTask>());
        }

        public Boolean HasContent {
            get {
                return _stages.Any(entry => entry.Value.Any());
            }
        }

        public Boolean IsEmpty {
            get {
                return !HasContent;
            }
        }

        public void Add(Stage stage, AbstractTask task) {
            _stages[stage].Add(task);
        }

        /// <summary>
        /// Appends the other sequence's tasks stage by stage, after the tasks already held here.
        /// </summary>
        public void Add(TaskSequence sequence) {
            if (sequence == null) {
                throw new ArgumentNullException("sequence");
            }
            foreach (KeyValuePair<Stage, List<AbstractTask>> entry in sequence._stages) {
                Add(entry.Key, entry.Value);
            }
        }

        private void Add(Stage stage, IEnumerable<AbstractTask> tasks) {
            _stages[stage].AddRange(tasks);
        }

        public override String ToString() {
            // Empty stages are left out; for example a sequence with two Pre tasks and one Main
            // task prints as Pre(a > b) | Main(c).
            return String.Join(" | ", _stages.Where(entry => entry.Value.Any()).Select(entry => String.Concat(entry.Key, "(", String.Join(" > ", entry.Value.Select(task => task.ToString())), ")")));
        }

        [SuppressMessage("Microsoft.Design", "CA1006:DoNotNestGenericTypesInMemberSignatures")]
        public Dictionary<Stage, IEnumerable<Tuple<AbstractTask, RejectionReason>>> Optimize(AbstractBritetix britetixTemplate) {
            // A single virtual state is shared by all four stages, so changes made by tasks
            // started in an earlier stage are visible to the rejection tests of later stages.
            VirtualBritetix britetix = new VirtualBritetix(britetixTemplate);

            // The initializer entries are evaluated in the order written, which fixes the stage
            // order Retry, Pre, Main, Post.
            return new Dictionary<Stage, IEnumerable<Tuple<AbstractTask, RejectionReason>>> {
                {
                    Stage.Retry, OptimizeRetryStage(britetix)
                },
                {
                    Stage.Pre, OptimizePreStage(britetix)
                },
                {
                    Stage.Main, OptimizeMainStage(britetix)
                },
                {
                    Stage.Post, OptimizePostStage(britetix)
                }
            };
        }

        /// <summary>
        /// Greedy ordering: test every remaining task against the current virtual state, take the
        /// best one that has no rejection, start it, and repeat until the list is empty or nothing
        /// can run.
        /// </summary>
        private IEnumerable<Tuple<AbstractTask, RejectionReason>> OptimizeRetryStage(AbstractBritetix britetix) {
            List<AbstractTask> from = this._stages[Stage.Retry];
            // The stage list is swapped for a fresh one, so tasks that never get placed drop out
            // of the sequence and are reported only through the return value.
            this._stages[Stage.Retry] = new List<AbstractTask>(from.Count);
            List<AbstractTask> to = this._stages[Stage.Retry];
            while (from.Any()) {

                List<Tuple<AbstractTask, RejectionReason>> rejections = from.Select(task => new Tuple<AbstractTask, RejectionReason>(task, task.TestRejection(britetix))).ToList();

                // Only a strictly greater comparison replaces the current pick, so among equal
                // tasks the earlier one in the list wins.
                AbstractTask bestTask = rejections.Where(rejection => rejection.Item2 == RejectionReason.None).Select(rejection => rejection.Item1).Aggregate<AbstractTask, AbstractTask>(null, (current, executableTask) => TaskComparer.Instance.Compare(executableTask, current) > 0 ? executableTask : current);
                if (bestTask == null) {
                    // Every task still waiting is returned with the reason it was rejected on the
                    // state reached so far.
                    return rejections;
                }
                if (!from.Remove(bestTask)) {
                    throw new InvalidOperationException(Log.Fatal("Der gefundene Schritt " + bestTask + " fehlt in der Liste"));
                }
                to.Add(bestTask);

                // Started against the same virtual state that the next round of TestRejection
                // calls receives.
                bestTask.Start(britetix, true, true);
            }

            // An empty result means every task in the stage was placed.
            return new List<Tuple<AbstractTask, RejectionReason>>();
        }


        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
        private IEnumerable<Tuple<AbstractTask, RejectionReason>> OptimizePreStage(AbstractBritetix britetix) {
            List<AbstractTask> from = this._stages[Stage.Pre];
            this._stages[Stage.Pre] = new List<AbstractTask>(from.Count);
            List<AbstractTask> to = this._stages[Stage.Pre];

            // A separate virtual state used only to find which uninstall tasks can run and in what
            // dependency order, without touching the shared state.
            VirtualBritetix uninstallBritetix = new VirtualBritetix(britetix);

            List<AbstractTask> uninstallTasks = new List<AbstractTask>();
           
            // Uninstall tasks stay in from here; only their order is worked out first.
            List<AbstractTask> unusedUninstallTasks = from.Where(task => task.Type == TaskType.Uninstall).ToList();

            while (unusedUninstallTasks.Any()) {
                AbstractTask bestUninstallTask = unusedUninstallTasks.Where(task => task.TestRejection(uninstallBritetix) == RejectionReason.None).Aggregate<AbstractTask, AbstractTask>(null, (current, executableTask) => TaskComparer.Instance.Compare(executableTask, current) > 0 ? executableTask : current);

                if (bestUninstallTask == null) {
                    // Uninstall tasks that cannot run on the trial state are not sorted; they
                    // remain in from and are handled by the final greedy loop.
                    break;
                }
                if (!unusedUninstallTasks.Remove(bestUninstallTask)) {
                    throw new InvalidOperationException(Log.Fatal("Der gefundene Schritt " + bestUninstallTask + " fehlt in der Liste"));
                }
                uninstallTasks.Add(bestUninstallTask);

                bestUninstallTask.Start(uninstallBritetix, true, true);
            }

            List<AbstractTask> sortedUninstallTasks = new List<AbstractTask>();
            while (uninstallTasks.Any()) {
                AbstractTask bestUninstallTask = null;
                foreach (AbstractTask task in uninstallTasks) {
                    // Checked against the trial state after all picked uninstalls were started,
                    // with each later pick seeing the versions set below.
                    if (!uninstallBritetix.CheckDependencies(task.Package.Dependencies)) {
                        continue;
                    }
                    bestUninstallTask = TaskComparer.Instance.Compare(task, bestUninstallTask) > 0 ? task : bestUninstallTask;
                }

                // If no remaining task has its dependencies met, the rest are skipped here, logged
                // as a warning, and left for the final greedy loop.
                if (bestUninstallTask == null) {
                    Log.Warning("Bei folgenden Deinstallationsschritten können die Abhängigkeiten nicht korrekt beachtet werden: " + String.Join(", ", uninstallTasks));
                    break;
                }
                if (!uninstallTasks.Remove(bestUninstallTask)) {
                    throw new InvalidOperationException(Log.Fatal("Der gefundene Schritt " + bestUninstallTask + " fehlt in der Liste"));
                }
                sortedUninstallTasks.Add(bestUninstallTask);

                
                // Marks the application as reverted to its post-uninstall version, or Void when
                // none is given, so later dependency checks see that change.
                uninstallBritetix.GetApplication(bestUninstallTask.Package.Signature.ApplicationName).Version = bestUninstallTask.Package.Signature.DestinationVersion ?? ApplicationVersion.Void;
            }
            // The list is built in one order and reversed, so the task picked last in the loop
            // above runs first.
            sortedUninstallTasks.Reverse();


            foreach (AbstractTask bestUninstallTask in sortedUninstallTasks) {
                while (from.Any()) {
                    // Backup tasks for the same application as this uninstall task are placed
                    // directly before it, best first, until none is executable.
                    IEnumerable<AbstractTask> matchingTasks = from.Where(task => task.Type == TaskType.Backup).Where(task => task.Package.Signature.IsSameApplication(bestUninstallTask.Package.Signature));
                    AbstractTask bestTask = matchingTasks.Where(task => task.TestRejection(britetix) == RejectionReason.None).Aggregate<AbstractTask, AbstractTask>(null, (current, executableTask) => TaskComparer.Instance.Compare(executableTask, current) > 0 ? executableTask : current);

                    if (bestTask == null) {
                        break;
                    }
                    if (!from.Remove(bestTask)) {
                        throw new InvalidOperationException(Log.Fatal("Der gefundene Schritt " + bestTask + " fehlt in der Liste"));
                    }
                    to.Add(bestTask);

                    bestTask.Start(britetix, true, true);
                }

                // The uninstall task is placed and started without its own rejection test on the
                // shared state.
                if (!from.Remove(bestUninstallTask)) {
                    throw new InvalidOperationException(Log.Fatal("Der gefundene Schritt " + bestUninstallTask + " fehlt in der Liste"));
                }
                to.Add(bestUninstallTask);

                bestUninstallTask.Start(britetix, true, true);
            }
            // Everything not placed above, including unsorted uninstall tasks, goes through the
            // same greedy ordering as the other stages.
            while (from.Any()) {
                List<Tuple<AbstractTask, RejectionReason>> rejections = from.Select(task => new Tuple<AbstractTask, RejectionReason>(task, task.TestRejection(britetix))).ToList();

                AbstractTask bestTask = rejections.Where(rejection => rejection.Item2 == RejectionReason.None).Select(rejection => rejection.Item1).Aggregate<AbstractTask, AbstractTask>(null, (current, executableTask) => TaskComparer.Instance.Compare(executableTask, current) > 0 ? executableTask : current);
                if (bestTask == null) {
                    return rejections;
                }
                if (!from.Remove(bestTask)) {
                    throw new InvalidOperationException(Log.Fatal("Der gefundene Schritt " + bestTask + " fehlt in der Liste"));
                }
                to.Add(bestTask);

                bestTask.Start(britetix, true, true);
            }

            return new List<Tuple<AbstractTask, RejectionReason>>();
        }

        /// <summary>
        /// Same greedy ordering as the Retry stage, applied to the Main stage.
        /// </summary>
        private IEnumerable<Tuple<AbstractTask, RejectionReason>> OptimizeMainStage(AbstractBritetix britetix) {
            List<AbstractTask> from = this._stages[Stage.Main];
            this._stages[Stage.Main] = new List<AbstractTask>(from.Count);
            List<AbstractTask> to = this._stages[Stage.Main];
            while (from.Any()) {
                List<Tuple<AbstractTask, RejectionReason>> rejections = from.Select(task => new Tuple<AbstractTask, RejectionReason>(task, task.TestRejection(britetix))).ToList();

                AbstractTask bestTask = rejections.Where(rejection => rejection.Item2 == RejectionReason.None).Select(rejection => rejection.Item1).Aggregate<AbstractTask, AbstractTask>(null, (current, executableTask) => TaskComparer.Instance.Compare(executableTask, current) > 0 ? executableTask : current);
                if (bestTask == null) {
                    return rejections;
                }
                if (!from.Remove(bestTask)) {
                    throw new InvalidOperationException(Log.Fatal("Der gefundene Schritt " + bestTask + " fehlt in der Liste"));
                }
                to.Add(bestTask);

                bestTask.Start(britetix, true, true);
            }

            return new List<Tuple<AbstractTask, RejectionReason>>();
        }

        /// <summary>
        /// Same greedy ordering as the Retry stage, applied to the Post stage.
        /// </summary>
        private IEnumerable<Tuple<AbstractTask, RejectionReason>> OptimizePostStage(AbstractBritetix britetix) {
            List<AbstractTask> from = this._stages[Stage.Post];
            this._stages[Stage.Post] = new List<AbstractTask>(from.Count);
            List<AbstractTask> to = this._stages[Stage.Post];
            while (from.Any()) {
                List<Tuple<AbstractTask, RejectionReason>> rejections = from.Select(task => new Tuple<AbstractTask, RejectionReason>(task, task.TestRejection(britetix))).ToList();

                AbstractTask bestTask = rejections.Where(rejection => rejection.Item2 == RejectionReason.None).Select(rejection => rejection.Item1).Aggregate<AbstractTask, AbstractTask>(null, (current, executableTask) => TaskComparer.Instance.Compare(executableTask, current) > 0 ? executableTask : current);
                if (bestTask == null) {
                    return rejections;
                }
                if (!from.Remove(bestTask)) {
                    throw new InvalidOperationException(Log.Fatal("Der gefundene Schritt " + bestTask + " fehlt in der Liste"));
                }
                to.Add(bestTask);

                bestTask.Start(britetix, true, true);
            }

            return new List<Tuple<AbstractTask, RejectionReason>>();
        }

        /// <summary>
        /// Returns the live list for the stage, so after Optimize it reflects the chosen order.
        /// </summary>
        public IEnumerable<AbstractTask> this[Stage stage] {
            get {
                return _stages[stage];
            }
        }
    }
}
