/*
 * Two installer custom actions over registry data. RegExpandMiltiValueEntries rewrites Registry
 * table rows whose Value holds {~Name} placeholders, swapping each such row for a temporary row
 * that carries the property values and tidied [~] separators. ExRegLocator walks an ExRegLocator
 * table, opens each row's key in the chosen hive and 32- or 64-bit view, and stores the value
 * found in a session property. GetValue decides whether that value must name an existing directory
 * or file or is taken raw, and ConvertRegistryValue renders it in Registry table value notation.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using WixToolset.Dtf.WindowsInstaller;

namespace Brarovo.Deployment.CustomActions.Common
{
    public static class RegistryActions
    {
        private const string ExRegLocatorTableName = "ExRegLocator";

        #region Helpers

        private static class MsiTableRegistry
        {
            public const string TableName = "Registry";

            public static class ColumnNames
            {
                public const string Id = "Registry";
                public const string Value = "Value";
            }
        }

        /// <summary>
        /// This matches {~Name}, where Name is letters, digits or underscores; the name group is
        /// the session property looked up in ExpandPlaceHolder.
        /// </summary>
        private static readonly Regex propertyPlaceholdeRegex = new Regex(@"(?:\{~(?'name'[a-zA-Z_0-9]+)\})",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);

        /// <summary>
        /// Both null patterns match the "[~]" multi-string separator together with any whitespace
        /// after it; this one matches only a run that reaches the very end of the text.
        /// </summary>
        private static readonly Regex trailingNullRegex = new Regex(@"(\[\~\]\s*)+\Z", RegexOptions.Compiled);

        private static readonly Regex repeatedNullRegEx = new Regex(@"(\[\~\]\s*)+", RegexOptions.Compiled);

        #endregion

        [CustomAction]
        public static ActionResult RegExpandMiltiValueEntries(Session session)
        {
            using (session.AttachCustomActionTracing(nameof(RegExpandMiltiValueEntries)))
            {
                Database database = session.Database;
                // The view selects every row of the Registry table, and rows without placeholders
                // are filtered in the loop.
                using (View view = database.OpenView(database.Tables[MsiTableRegistry.TableName].SqlSelectString))
                {
                    view.Execute();
                    foreach (Record rec in view)
                    {
                        using (rec)
                        {
                            var originalValue = rec.GetString(MsiTableRegistry.ColumnNames.Value);
                            // Rows without a placeholder are left untouched in the table.
                            if (!originalValue.Contains("{~"))
                                continue;
                            Trace.TraceInformation("Processing row Id: {0}, Value: {1}", rec[MsiTableRegistry.ColumnNames.Id], originalValue.EscapeBrackets());
                            // The row is deleted and reinserted as a temporary row, so the
                            // expanded value applies to this installer session while the stored
                            // table keeps the placeholder.
                            view.Delete(rec);
                            var resultValue = ExpandPlaceHolder(session, originalValue);
                            Trace.TraceInformation("Result: {0}", resultValue.EscapeBrackets());
                            rec[MsiTableRegistry.ColumnNames.Value] = resultValue;
                            view.InsertTemporary(rec);

                        }
                    }
                }
            }
            return ActionResult.Success;
        }

        /// <summary>
        /// Example: with A = "x" and B empty, "{~A}[~]{~B}[~]" becomes "x[~][~]" after expansion,
        /// then "x" once the trailing run is stripped. A run in the middle such as "a[~] [~]b"
        /// collapses to "a[~]b".
        /// </summary>
        private static string ExpandPlaceHolder(this Session session, string input)
        {
            var returnValue = propertyPlaceholdeRegex.Replace(input,
                match => session[match.Groups["name"].Value]); // expand properties

            returnValue = trailingNullRegex.Replace(returnValue, string.Empty); //remove trailing nulls
            returnValue = repeatedNullRegEx.Replace(returnValue, "[~]");  //remove repeating nulls

            return returnValue;
        }

        [CustomAction]
        public static ActionResult ExRegLocator(Session session)
        {
            // Without a persistent ExRegLocator table, the action reads nothing and reports
            // NotExecuted.
            if (!session.Database.IsTablePersistent(ExRegLocatorTableName))
                return ActionResult.NotExecuted;

            TableInfo table = session.Database.Tables[ExRegLocatorTableName];
            using (session.AttachCustomActionTracing(ExRegLocatorTableName))
            {
                using (View view = session.Database.OpenView(table.SqlSelectString))
                {
                    view.Execute();
                    foreach (Record rec in view)
                    {
                        using (rec)
                        {
                            // Each row has its own try block, so a bad row is logged and skipped
                            // while the remaining rows are still processed, and the action returns
                            // Success even when rows fail.
                            try
                            {
                                var property = (string)rec["Property"];
                                var rawRoot = (RegistryRoot)rec["Root"];
                                var key = (string)rec["Key"];
                                var name = (string)rec["Name"];
                                // An empty Type column is treated as the value 1.
                                var type = (LocatorTypes)(rec["Type"] ?? 1);

                                if (string.IsNullOrEmpty(property))
                                    throw new ArgumentNullException(nameof(property));

                                RegistryHive hive;
                                switch (rawRoot)
                                {
                                    case RegistryRoot.UserOrMachine:
                                        // Only an ALLUSERS value of exactly "1" selects
                                        // LocalMachine; any other value, including an unset one,
                                        // selects CurrentUser.
                                        hive = session["ALLUSERS"] == "1" ? RegistryHive.LocalMachine : RegistryHive.CurrentUser;
                                        break;
                                    case RegistryRoot.ClassesRoot:
                                        hive = RegistryHive.ClassesRoot;
                                        break;
                                    case RegistryRoot.CurrentUser:
                                        hive = RegistryHive.CurrentUser;
                                        break;
                                    case RegistryRoot.LocalMachine:
                                        hive = RegistryHive.LocalMachine;
                                        break;
                                    case RegistryRoot.Users:
                                        hive = RegistryHive.Users;
                                        break;
                                    default:
                                        throw new ArgumentOutOfRangeException(nameof(rawRoot), rawRoot, "ExRegLocator: Unexpected value in Root column");
                                }

                                // The 32-bit view is the default; only the SixtyFourBit flag in
                                // Type switches to the 64-bit view.
                                var registryView = RegistryView.Registry32;
                                if ((type & LocatorTypes.SixtyFourBit) == LocatorTypes.SixtyFourBit)
                                    registryView = RegistryView.Registry64;

                                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, registryView))
                                using (RegistryKey regKey = baseKey.OpenSubKey(key))
                                {
                                    // A missing key is logged, and the property keeps whatever
                                    // value it had.
                                    if (regKey == null)
                                    {
                                        session.Log("key {0}: '{1}' not exists", hive, key);
                                        continue;
                                    }

                                    session.Log("Opened {0}: '{1}'", hive, key);
                                    var value = GetValue(regKey, name, type);
                                    // A value that is absent or rejected by GetValue also leaves
                                    // the property as it was.
                                    if (value == null)
                                        continue;

                                    session[property] = value;
                                }
                            }
                            catch (Exception ex)
                            {
                                session.Log(ex.Message);
                            }
                        }
                    }
                }
            }
            return ActionResult.Success;
        }

        /// <summary>
        /// Returns null when the value is absent or when the directory or file it names does not
        /// exist. The value is converted by ConvertRegistryValue before the type is examined, so a
        /// binary value throws even for Directory and FileName lookups.
        /// </summary>
        private static string GetValue(RegistryKey regKey, string name, LocatorTypes type)
        {
            var rawValue = regKey.GetValue(name);
            if (rawValue == null)
            {
                Trace.TraceInformation("Value '{0}' not exists", name ?? "(default)");
                return null;
            }

            var kind = regKey.GetValueKind(name);
            var value = ConvertRegistryValue(rawValue, kind);
            Trace.TraceInformation("Read {1} value: '{0}' = '{2}'", name ?? "(default)", kind, value.EscapeBrackets());

            // Only the FileName and RawValue bits select the case, so SixtyFourBit and any other
            // flags are ignored here. The Directory case applies when those masked bits equal
            // LocatorTypes.Directory.
            switch (type & (LocatorTypes.FileName | LocatorTypes.RawValue))
            {
                case LocatorTypes.Directory:
                    value = Environment.ExpandEnvironmentVariables(rawValue.ToString());
                    // The path is the value without the "#%" mark of an expandable string.
                    // Environment variables are expanded before the full path is taken, so
                    // "%ProgramFiles%\App" resolves properly; GetFullPath also throws on an
                    // invalid path, and the caller logs that.
                    value = Path.GetFullPath(value);
                    if (!Directory.Exists(value))
                    {
                        Trace.TraceInformation("Directory not found: {0}", value);
                        return null;
                    }
                    // A directory that exists is returned with a trailing separator added by
                    // PathHelper.
                    return PathHelper.EnsureTrailingPathSeparator(value);
                case LocatorTypes.FileName:
                    value = Environment.ExpandEnvironmentVariables(rawValue.ToString());
                    value = Path.GetFullPath(value);
                    // Files get the same expand, full-path and existence steps, but no trailing
                    // separator.
                    if (!File.Exists(value))
                    {
                        Trace.TraceInformation("File not found: {0}", value);
                        return null;
                    }
                    return value;
                case LocatorTypes.RawValue:
                    // RawValue returns the converted notation as it is, so a DWORD 5 comes back as
                    // "#5".
                    return value;
                default:
                    throw new InvalidOperationException(string.Format("Unsupported locator type: {0}", type));
            }
        }

        /// <summary>
        /// Renders a value in Registry table notation: expandable strings get a "#%" prefix, DWORD
        /// and QWORD get "#", and multi-string parts are joined with "[~]". For example, {"a","b"}
        /// gives "a[~]b" and DWORD 5 gives "#5". None yields null, while Binary and any unlisted
        /// kind throw.
        /// </summary>
        private static string ConvertRegistryValue(object value, RegistryValueKind kind)
        {
            if (value == null)
                return null;

            switch (kind)
            {
                case RegistryValueKind.Unknown:
                case RegistryValueKind.String:
                    return value.ToString();
                case RegistryValueKind.ExpandString:
                    return string.Format("#%{0}", value);
                case RegistryValueKind.Binary:
                    throw new InvalidOperationException("binary values is unsupported");
                case RegistryValueKind.DWord:
                case RegistryValueKind.QWord:
                    return string.Format("#{0}", value);
                case RegistryValueKind.MultiString:
                    return string.Join("[~]", (string[])value);
                case RegistryValueKind.None:
                    return null;
                default:
                    throw new ArgumentOutOfRangeException(nameof(kind), kind, "Unexpected value type.");
            }
        }
    }
}
