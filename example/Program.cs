/*
 * Parses the command line into "--name value" options and plain words, sets the installed
 * instance's group, update URL and global log, then loads its available packages. For each
 * application named after the action word, it builds one task sequence and merges them all into a
 * single sequence. The combined sequence is optimized, and any rejections and the plan are
 * printed. Tasks then run stage by stage in the order Retry, Pre, Main, Post. The exit code is 2
 * for too few words, 1 for an impossible action, a failed task or any rejection, and 0 otherwise.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quavavo.Britetix.Packages;
using Quavavo.Britetix.State;
using Quavavo.Britetix.Tasks;
using Quavavo.Britetix.Tasks.Sequences;

namespace Quavavo.Britetix.Example
{
    /// <summary>
    /// Does a caller's part: Example &lt;install|reinstall|repair|backup&gt; &lt;application&gt;...
    /// [--group client] [--url http://127.0.0.1:8000/] [--log britetix.log]
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            var options = new Dictionary<string, string>();
            var words = new List<string>();
            for (var i = 0; i < args.Length; i++)
            {
                // A "--" argument takes the next argument as its value. A trailing "--x" with
                // nothing after it becomes a plain word. For example, "install A --group client"
                // gives options {group: client} and words [install, A]. A repeated option keeps
                // its last value.
                if (args[i].StartsWith("--", StringComparison.Ordinal) && i + 1 < args.Length)
                    options[args[i].Substring(2)] = args[++i];
                else
                    words.Add(args[i]);
            }
            if (words.Count < 2)
            {
                Console.Error.WriteLine("Aufruf: Example <install|reinstall|repair|backup> <Anwendung>... [--group client] [--url <Update-URL>] [--log <Datei>]");
                return 2;
            }

            var britetix = InstalledBritetix.Instance;
            if (options.TryGetValue("group", out var group))
                britetix.Group = (Groups)Enum.Parse(typeof(Groups), group, true);
            if (options.TryGetValue("url", out var url))
                britetix.UpdateUrl = new Uri(url);
            Log.SetGlobal(options.TryGetValue("log", out var log) ? log : "britetix.log");
            britetix.LoadAvailablePackages();

            var sequence = new TaskSequence();
            foreach (var name in words.Skip(1))
            {
                var application = britetix.GetApplication((ApplicationName)name);
                var applicationSequence = Create(words[0], application);
                // A null sequence means the action is not possible for this application. The whole
                // run stops before anything executes.
                if (applicationSequence == null)
                {
                    Console.WriteLine($"{words[0]} ist für {application} nicht möglich");
                    return 1;
                }
                sequence.Add(applicationSequence);
            }

            // Optimize yields rejections per stage, and these are flattened into one list.
            var rejections = sequence.Optimize(britetix).SelectMany(stage => stage.Value).ToList();
            foreach (var rejection in rejections)
                Console.WriteLine($"Abgelehnt: {rejection.Item1} ({rejection.Item2})");
            Console.WriteLine("Plan: " + sequence);

            foreach (var stage in new[] { Stage.Retry, Stage.Pre, Stage.Main, Stage.Post })
            {
                foreach (var task in sequence[stage])
                {
                    var result = task.Start(britetix, true, true);
                    Console.WriteLine($"{stage} {task}: {result} -> {britetix.GetApplication(task.Package.Signature.ApplicationName)}");
                    // The first failing task ends the run with code 1, skipping all later tasks
                    // and stages.
                    if (!result.IsOk)
                    {
                        Console.WriteLine(result.UserMessage);
                        return 1;
                    }
                }
            }
            // Rejections still give exit code 1 even when every remaining task succeeded.
            return rejections.Any() ? 1 : 0;
        }

        private static TaskSequence Create(string action, BritetixApplication application)
        {
            switch (action)
            {
                case "install": return InstallTaskSequence.Create(application);
                case "reinstall": return ReinstallTaskSequence.Create(application);
                case "repair": return RepairTaskSequence.Create(application);
                case "backup": return BackupTaskSequence.Create(application, null);
                default: throw new ArgumentException("Unbekannte Aktion: " + action);
            }
        }
    }
}
