/*
 * Runs Windows Installer custom actions from Brarovo.Deployment assemblies outside msiexec. It
 * builds a database from a SQL script, gathers properties from its Property table and then the
 * command line, and runs the named actions in order. Actions whose CustomAction row has the
 * deferred bit are queued with their data and run after all the others. Each action runs in its
 * own Session, and all sessions share one answer queue. Finally it prints the properties and
 * tables that differ from before the run and returns 1 if any action failed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using WixToolset.Dtf.WindowsInstaller;

namespace InstallerHost
{
    /// <summary>
    /// Plays msiexec for the custom actions: builds the package database from an SQL script, sets
    /// properties, runs the actions (deferred ones after the immediate ones) and prints what changed.
    /// Usage: InstallerHost.exe PACKAGE.sql [NAME=VALUE ...] [--answers OK,Retry,...] ACTION [ACTION ...]
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Bit of the CustomAction Type column that marks a deferred action: Type 1025 has it set,
        /// Type 1 does not.
        /// </summary>
        private const int DeferredFlag = 1024;

        private static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("Usage: InstallerHost.exe PACKAGE.sql [NAME=VALUE ...] [--answers OK,Retry,...] ACTION [ACTION ...]");
                return 2;
            }

            var database = new Database(":memory:");
            // A statement ends at a semicolon followed only by spaces or tabs before a line break
            // or the end of the text. Blank pieces are skipped.
            foreach (var statement in Regex.Split(File.ReadAllText(args[0]), @";[ \t]*(?:\r?\n|$)").Where(s => s.Trim().Length > 0))
                database.Execute(statement);

            // As msiexec does, the Property table gives the first values; the command line overrides them.
            var properties = new Dictionary<string, string>();
            if (database.IsTablePersistent("Property"))
                using (var view = database.OpenView("SELECT `Property`, `Value` FROM `Property`"))
                {
                    view.Execute();
                    foreach (var record in view)
                        properties[record.GetString(1)] = record.GetString(2);
                }
            var answers = new Queue<MessageResult>();
            var actions = new List<string>();
            for (var i = 1; i < args.Length; i++)
            {
                // NAME=VALUE splits at the first equals sign, so A=b=c sets A to b=c. Answers are
                // parsed ignoring case and queued in the given order.
                if (args[i] == "--answers" && i + 1 < args.Length)
                    foreach (var answer in args[++i].Split(','))
                        answers.Enqueue((MessageResult)Enum.Parse(typeof(MessageResult), answer, true));
                else if (args[i].Contains("="))
                    properties[args[i].Substring(0, args[i].IndexOf('='))] = args[i].Substring(args[i].IndexOf('=') + 1);
                else
                    actions.Add(args[i]);
            }

            var propertiesBefore = new Dictionary<string, string>(properties);
            var tablesBefore = ReadTables(database);
            // This list is shared with every session as ScheduledActions. The loop below reads
            // Count on each pass, so entries added while it runs are run too.
            var deferred = new List<KeyValuePair<string, CustomActionData>>();
            var failed = false;

            foreach (var action in actions)
            {
                var row = FindCustomAction(database, action);
                // A deferred action's data is read from the property named after it at the point
                // it is reached, so an immediate action listed earlier can still set it. Other
                // actions run at once, and a failure does not stop the later ones.
                if (row != null && (row.GetInteger("Type") & DeferredFlag) != 0)
                    deferred.Add(new KeyValuePair<string, CustomActionData>(action, new CustomActionData(properties.TryGetValue(action, out var data) ? data : null)));
                else
                    failed |= !Run(action, row, new Session(database, properties) { Answers = answers, ScheduledActions = deferred });
            }
            for (var i = 0; i < deferred.Count; i++)
                failed |= !Run(deferred[i].Key, FindCustomAction(database, deferred[i].Key), new Session(database, deferred[i].Value) { Answers = answers, ScheduledActions = deferred });

            Console.WriteLine("PROPERTIES CHANGED:");
            // Only new or changed values print; a removed property does not print, and null
            // characters show as [~].
            foreach (var pair in properties.Where(p => !propertiesBefore.TryGetValue(p.Key, out var before) || before != p.Value).OrderBy(p => p.Key))
                Console.WriteLine("  {0} = {1}", pair.Key, pair.Value.Replace("\0", "[~]"));
            // Rows are compared after sorting, so a table prints only when it is new or its rows
            // differ.
            foreach (var table in ReadTables(database).Where(t => !tablesBefore.TryGetValue(t.Key, out var before) || !before.SequenceEqual(t.Value)))
            {
                Console.WriteLine("TABLE {0}:", table.Key);
                foreach (var line in table.Value)
                    Console.WriteLine("  " + line);
            }
            return failed ? 1 : 0;
        }

        private static bool Run(string action, Record row, Session session)
        {
            // Without a CustomAction row, the action name is used as the method name.
            var methodName = row?.GetString("Target") ?? action;
            // Every call scans the matching assemblies in the executable's folder and takes the
            // first public static method with that name that is marked as a custom action.
            var method = Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "Brarovo.Deployment*.dll")
                .Select(Assembly.LoadFrom)
                .SelectMany(assembly => assembly.GetTypes())
                .SelectMany(type => type.GetMethods(BindingFlags.Public | BindingFlags.Static))
                .FirstOrDefault(m => m.Name == methodName && m.GetCustomAttribute<CustomActionAttribute>() != null);
            if (method == null)
                throw new InvalidOperationException("No custom action method " + methodName);
            var result = (ActionResult)method.Invoke(null, new object[] { session });
            Console.WriteLine("ACTION {0} ({1}): {2}", action, session.GetMode(InstallRunMode.Scheduled) ? "deferred" : "immediate", result);
            // Only Failure counts as failed; any other result counts as success.
            return result != ActionResult.Failure;
        }

        private static Record FindCustomAction(Database database, string action)
        {
            if (!database.IsTablePersistent("CustomAction"))
                return null;
            using (var view = database.OpenView("SELECT `Action`, `Type`, `Source`, `Target` FROM `CustomAction` WHERE `Action` = ?"))
            {
                view.Execute(new Record(action));
                return view.FirstOrDefault();
            }
        }

        private static Dictionary<string, List<string>> ReadTables(Database database)
        {
            var tables = new Dictionary<string, List<string>>();
            foreach (var name in database.Tables.Names.ToList())
            {
                using (var view = database.OpenView(database.Tables[name].SqlSelectString))
                {
                    view.Execute();
                    tables[name] = view.Select(record => record.ToString()).OrderBy(line => line, StringComparer.Ordinal).ToList();
                }
            }
            return tables;
        }
    }
}
