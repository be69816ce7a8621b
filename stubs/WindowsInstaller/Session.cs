// Stand-in for Windows Installer's managed API (WixToolset.Dtf.WindowsInstaller): Session, the
// installer's side of a custom action call. The host program (examples/InstallerHost, or a test)
// creates it over a Database: properties live in a dictionary, the log and messages go to standard
// output, message boxes take the host's next answer, and DoAction of a deferred action schedules it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace WixToolset.Dtf.WindowsInstaller
{
    public class Session
    {
        private static readonly Regex FormatPattern = new Regex(@"\[(\\.|~|#?[^\[\]\\~#]+)\]");
        private static readonly Regex ConditionToken = new Regex(@"\s*(""[^""]*""|<>|>=|<=|[=<>()]|[^\s=<>()""]+)");

        private readonly IDictionary<string, string> properties;
        private readonly bool deferred;

        /// <summary>An immediate session: properties can be read and written.</summary>
        public Session(Database database, IDictionary<string, string> properties = null)
        {
            Database = database;
            this.properties = properties ?? new Dictionary<string, string>();
            CustomActionData = new CustomActionData();
        }

        /// <summary>A deferred session: it sees only its custom action data.</summary>
        public Session(Database database, CustomActionData customActionData)
        {
            Database = database;
            properties = new Dictionary<string, string> { ["CustomActionData"] = customActionData.ToString() };
            CustomActionData = customActionData;
            deferred = true;
        }

        public Database Database { get; }

        public CustomActionData CustomActionData { get; }

        /// <summary>The host's answers to message boxes, taken in order; when none is left a message answers None.</summary>
        public Queue<MessageResult> Answers { get; set; } = new Queue<MessageResult>();

        /// <summary>Deferred actions scheduled through DoAction, with their data, for the host to run.</summary>
        public IList<KeyValuePair<string, CustomActionData>> ScheduledActions { get; set; } = new List<KeyValuePair<string, CustomActionData>>();

        /// <summary>A property's value; an unset property reads as an empty string.</summary>
        public string this[string property]
        {
            get => properties.TryGetValue(property, out var value) ? value ?? string.Empty : string.Empty;
            set
            {
                if (deferred)
                    throw new InstallerException("Properties cannot be set in a deferred custom action.");
                properties[property] = value;
            }
        }

        /// <summary>
        /// Any mode but Scheduled reads false in this stub, unlike Windows Installer, which reports
        /// each mode's actual state, such as Rollback or Commit.
        /// </summary>
        public bool GetMode(InstallRunMode mode) => mode == InstallRunMode.Scheduled && deferred;

        public void Log(string format, params object[] args)
        {
            Console.WriteLine(Format(args == null || args.Length == 0 ? format : string.Format(CultureInfo.InvariantCulture, format, args)));
        }

        public MessageResult Message(InstallMessage messageType, Record record)
        {
            var text = Format(record.GetString(0));
            for (var i = 1; i <= record.FieldCount; i++)
                text = text.Replace("[" + i + "]", record.GetString(i));
            var answer = Answers.Count > 0 ? Answers.Dequeue() : MessageResult.None;
            Console.WriteLine("MESSAGE {0} (0x{1:X8}): {2} => {3}", (InstallMessage)((int)messageType & unchecked((int)0xFF000000)), (int)messageType, text, answer);
            return answer;
        }

        public void DoAction(string action, CustomActionData actionData)
        {
            ScheduledActions.Add(new KeyValuePair<string, CustomActionData>(action, actionData));
        }

        /// <summary>Expands [Property], [#FileKey], [\x] and [~] the way Windows Installer formats text.</summary>
        public string Format(string format)
        {
            if (format == null)
                return null;
            return FormatPattern.Replace(format, match =>
            {
                var name = match.Groups[1].Value;
                if (name == "~")
                    return "\0";
                if (name[0] == '\\')
                    return name.Substring(1);
                if (name[0] == '#')
                    return FilePath(name.Substring(1));
                // [%Name], [$Component] and [!FileKey] fall through to a property lookup here,
                // unlike Windows Installer, which expands them to an environment variable, a
                // component's folder and a short file path.
                return this[name];
            });
        }

        /// <summary>Evaluates a condition of property names, quoted strings, numbers, =, &lt;&gt;, &lt;, &gt;, NOT, AND, OR and parentheses.</summary>
        public bool EvaluateCondition(string condition)
        {
            var tokens = ConditionToken.Matches(condition).Cast<Match>().Select(m => m.Groups[1].Value).ToList();
            var position = 0;
            var result = Truth(ParseOr(tokens, ref position));
            if (position != tokens.Count)
                throw new InstallerException("Invalid condition: " + condition);
            return result;
        }

        private object ParseOr(IList<string> tokens, ref int position)
        {
            var left = ParseAnd(tokens, ref position);
            while (IsKeyword(tokens, position, "OR"))
            {
                position++;
                var right = ParseAnd(tokens, ref position);
                left = Truth(left) || Truth(right);
            }
            return left;
        }

        private object ParseAnd(IList<string> tokens, ref int position)
        {
            var left = ParseNot(tokens, ref position);
            while (IsKeyword(tokens, position, "AND"))
            {
                position++;
                var right = ParseNot(tokens, ref position);
                left = Truth(left) && Truth(right);
            }
            return left;
        }

        private object ParseNot(IList<string> tokens, ref int position)
        {
            if (!IsKeyword(tokens, position, "NOT"))
                return ParseComparison(tokens, ref position);
            position++;
            return !Truth(ParseNot(tokens, ref position));
        }

        private object ParseComparison(IList<string> tokens, ref int position)
        {
            var left = ParseValue(tokens, ref position);
            // This stub has no ~=, ><, <<, >>, XOR, EQV or IMP, though Windows Installer
            // conditions accept them.
            if (position >= tokens.Count || !new[] { "=", "<>", "<", ">", "<=", ">=" }.Contains(tokens[position]))
                return left;
            var comparison = tokens[position++];
            var right = ParseValue(tokens, ref position);
            var order = int.TryParse(left as string, out var l) && int.TryParse(right as string, out var r)
                ? l.CompareTo(r)
                : string.CompareOrdinal(left as string, right as string);
            switch (comparison)
            {
                case "=": return order == 0;
                case "<>": return order != 0;
                case "<": return order < 0;
                case ">": return order > 0;
                case "<=": return order <= 0;
                default: return order >= 0;
            }
        }

        private object ParseValue(IList<string> tokens, ref int position)
        {
            if (position >= tokens.Count)
                throw new InstallerException("Unexpected end of condition.");
            var token = tokens[position++];
            if (token == "(")
            {
                var value = ParseOr(tokens, ref position);
                if (position >= tokens.Count || tokens[position++] != ")")
                    throw new InstallerException("Missing ')' in condition.");
                return value;
            }
            if (token.StartsWith("\""))
                return token.Trim('"');
            if (int.TryParse(token, out _))
                return token;
            return this[token];
        }

        private static bool IsKeyword(IList<string> tokens, int position, string keyword) =>
            position < tokens.Count && string.Equals(tokens[position], keyword, StringComparison.OrdinalIgnoreCase);

        private static bool Truth(object value) =>
            value is bool flag ? flag : int.TryParse((string)value, out var number) ? number != 0 : !string.IsNullOrEmpty((string)value);

        /// <summary>The folder of the file's component's directory plus the file's long name; empty when that folder is unknown.</summary>
        private string FilePath(string fileKey)
        {
            using (var view = Database.OpenView("SELECT `File`.`FileName`, `Component`.`Directory_` FROM `File`, `Component` WHERE `File`.`Component_` = `Component`.`Component` AND `File`.`File` = ?"))
            {
                view.Execute(new Record(fileKey));
                var row = view.FirstOrDefault();
                if (row == null)
                    return string.Empty;
                var folder = this[row.GetString(2)];
                if (folder.Length == 0)
                    return string.Empty;
                var fileName = row.GetString(1);
                var longName = fileName.Substring(fileName.IndexOf('|') + 1);
                return folder.EndsWith("/") || folder.EndsWith("\\") ? folder + longName : folder + System.IO.Path.DirectorySeparatorChar + longName;
            }
        }
    }
}
