/*
 * Holds one command for an installer action: its command line, working directory, optional user,
 * session id and password, timeout, and a map from exit codes to messages. LoadFrom fills an
 * instance from CustomActionData, which is either a plain quoted command line or the keyed data
 * written by ToCustomActionData. In immediate mode Create then overrides the timeout and reads
 * exit-code mappings from the SmartQtExecErrors table. GetStartupInfo splits the command into
 * executable and arguments for Process, and ResolveExitCode chooses the message for a non-zero
 * code.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using WixToolset.Dtf.WindowsInstaller;
using Brarovo.Deployment.CustomActions.Framework;

namespace Brarovo.Deployment.CustomActions
{
    internal sealed class SmartQuietExecCommandInfo
    {
        #region nested
        /// <summary>
        /// These key names are shared by ToCustomActionData, which writes them, and LoadFrom, which
        /// reads them and rejects any other key.
        /// </summary>
        private static class ActionDataKeys
        {
            public const string ActionName = "Action";
            public const string Command = "Command";
            public const string WorkingDirectory = "WorkingDirectory";
            public const string Timeout = "Timeout";
            public const string Errors = "Errors";
            public const string DelegatedUser = "User";
            public const string DelegatedUserPwd = "Pwd";
            public const string ProtectedPassword = "ProtectedPwd";

        }
        #endregion

        /// <summary>
        /// Находит текст команды и аргументы. 
        /// Аргументы необязательны.
        /// </summary>
        private static readonly Regex cmdLinePattern = new Regex(@"^""(?<app>[^""]*)""(?:\s+(?<args>.*))*$",
            RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.CultureInvariant);

        /// <summary>
        /// Находит имя пользователя и Id его сессии.
        /// Формат <UserName>[:<SessionId>]
        /// </summary>
        private static readonly Regex runContextPattern = new Regex(@"^(?<name>[^:]*)(?:\:(?<id>\d+)?)?$",
            RegexOptions.Compiled);

        /// <summary>
        /// Static and writable: SmartQtExecPrepareDeffered replaces it with the QtExecCmdTimeout
        /// value, and each constructor and fallback reads it. The initial 60000 ms is 60 seconds.
        /// </summary>
        public static int DefaultTimeout = 60000;

        /// <summary>
        /// -1 is the value Process.WaitForExit treats as no time limit.
        /// </summary>
        private const int InfiniteTimeout = -1;

        private IDictionary<int, SmartExecError> errors;

        #region properties

        public string Command { get; private set; }
        public int SessionId { get; private set; }
        public string UserName { get; private set; }
        public SecureString Password { get; private set; }
        public string WorkingDirectory { get; private set; }
        public int Timeout { get; private set; }

        /// <summary>
        /// Сопоставления кодов результатов с сообщениями об ошибках.
        /// </summary>
        public IDictionary<int, SmartExecError> Errors
        {
            get
            {
                // The map is created on first read, so Errors is never null and CanWaitForExit
                // reports false until something is registered.
                return this.errors ?? (this.errors = new Dictionary<int, SmartExecError>());
            }

            private set
            {
                this.errors = value;
            }
        }

        /// <summary>
        /// Можно ли ждать завершения процесса.
        /// Процесс нельзя ждать, если не зарегистрировано ни одной ошибки.
        /// </summary>
        public bool CanWaitForExit
        {
            get
            {
                return Errors.Count > 0;
            }
        } 
        #endregion

        private SmartQuietExecCommandInfo()
        {
            this.Timeout = DefaultTimeout;
        }

        /// <summary>
        /// A missing or non-numeric QtExecCmdTimeout falls back to DefaultTimeout; "abc", for
        /// example, gives 60000. A number is returned as parsed, with no clamping of negative
        /// values.
        /// </summary>
        public static int GetDefaultTimeout(Session session)
        {
            if (!session.IsPropertySet(@"QtExecCmdTimeout"))
            {
                return DefaultTimeout;
            }

            int timeout;
            if (!int.TryParse(session["QtExecCmdTimeout"], out timeout))
            {
                return DefaultTimeout;
            }

            return timeout;
        }

        public static SmartQuietExecCommandInfo Create(Session session, CustomActionData actionData = null)
        {
            // Without explicit data, the source depends on mode: the QtExec command-line property
            // in immediate mode, the action's CustomActionData in deferred mode.
            actionData = actionData ?? GetSmartExecActionData(session);

            var cmdInfo = new SmartQuietExecCommandInfo();
            cmdInfo.LoadFrom(actionData);

            // In immediate mode the timeout set by LoadFrom is replaced, either by the serialized
            // Timeout value or by QtExecCmdTimeout, so LoadFrom's clamping does not apply here.
            if (!session.IsDefferedMode()) // Немедленное действие
            {
                //После подготовки данных, чтобы перекрыть частично XML-строку
                cmdInfo.Timeout = actionData.ContainsKey(ActionDataKeys.Timeout) ? 
                    actionData.GetObject<int>(ActionDataKeys.Timeout) : 
                    GetDefaultTimeout(session); 

                // A present but empty action name makes LoadErrors return at once;
                // GetSmartExecActionData sets exactly that for a plain command line.
                if (actionData.ContainsKey(ActionDataKeys.ActionName))
                {
                    // Загрузка обработчиков кодов результатов с учётом установленных свойств
                    cmdInfo.LoadErrors(session, actionData[ActionDataKeys.ActionName]);
                }
            }

            return cmdInfo;
        }

        public static SmartQuietExecCommandInfo Create(Session session, string command)
        {
            if (command == null)
            {
                throw new ArgumentNullException(nameof(command));
            }

            // Text that parses to no keys is taken to be a bare command line, such as
            // "\"C:\\Tools\\run.exe\" -q", and is stored whole under the Command key.
            var actionData = new CustomActionData(command);
            if ((actionData.Keys.Count == 0) && !string.IsNullOrEmpty(command))
            {
                actionData.Clear();
                actionData[ActionDataKeys.Command] = command;
            }

            return Create(session, actionData);
        }

        public ProcessStartInfo GetStartupInfo()
        {
            // The command must start with a quoted executable path. For "\"C:\\Tools\\run.exe\" -a
            // 1", app is C:\Tools\run.exe and args is "-a 1". Without arguments args is empty, and
            // an unquoted command does not match and throws.
            var matches = cmdLinePattern.Matches(Command);
            if (matches.Count != 1)
            {
                throw new InvalidOperationException(@"Invalid command line");
            }
            var app = matches[0].Groups["app"].Value;
            var args = matches[0].Groups["args"].Value;


            //NOTE: Полегче бы, но без сохранения приходится копировать - ProcessStartInfo.ShallowCopy - internal
            var startInfo = new ProcessStartInfo
            {
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true,

                FileName = app,
                Arguments = args,
                WorkingDirectory = this.WorkingDirectory,

                UserName = this.UserName,
                Password = this.Password,
            };

            return startInfo;
        }

        public CustomActionData ToCustomActionData()
        {
            // The user is stored as "name:id". Without a user this gives ":0", which LoadFrom
            // reads back as an empty name with session 0.
            var actionData = new CustomActionData
            {
                { ActionDataKeys.Command, this.Command },
                { ActionDataKeys.WorkingDirectory, this.WorkingDirectory },
                { ActionDataKeys.DelegatedUser, $"{this.UserName}:{this.SessionId}" },
                { ActionDataKeys.ProtectedPassword, this.Password.AsProtectedString() },
            };
            // Timeout and the error array are stored through AddObject, so readers must use
            // GetObject for these keys.
            actionData.AddObject(ActionDataKeys.Timeout, this.Timeout);
            actionData.AddObject(ActionDataKeys.Errors, this.Errors.Values.ToArray());

            return actionData;
        }

        /// <summary>
        /// Регистрирует ошибку
        /// </summary>
        /// <param name="code">Код ошибки, который может быть возвращён командой</param>
        /// <param name="errorType">Тип окна сообщения</param>
        /// <param name="message">Сообщение об ошибке</param>
        public void RegisterError(int? code, int errorType, string message)
        {
            // A null code is registered as 0. Dictionary.Add throws on a second mapping for the
            // same code.
            this.Errors.Add(code ?? 0, new SmartExecError(code ?? 0, errorType, message));
        }

        /// <summary>
        /// Получает обработчик по коду результата
        /// </summary>
        public SmartExecError ResolveExitCode(int exitCode)
        {
            // Zero resolves to SmartExecError.Success. A non-zero code without a mapping gets a
            // generated message with type 0.
            if (exitCode != 0)
            {
                if (!Errors.ContainsKey(exitCode))
                {
                    //Если код результата успешный, то эти данные не используются, поэтому их готовить нет необходимости.
                    return new SmartExecError(exitCode, 0, $"Command completed with unexpected exit code: {exitCode}");
                }

                return Errors[exitCode];
            }

            return SmartExecError.Success;
        }
        
        private static CustomActionData GetSmartExecActionData(Session session)
        {
            var isDefferedMode = session.IsDefferedMode();

            CustomActionData actionData = null;

            if (!isDefferedMode)
            {
                // непосредственное действие (Immediate/Execute)
                var cmdPropName = Environment.Is64BitProcess ? @"QtExec64CmdLine" : @"QtExecCmdLine";
                var cmdLine = session[cmdPropName];
                actionData = new CustomActionData(cmdLine);

                // An empty action name is added for a plain command line, so Create skips the
                // table lookup for it.
                if ((actionData.Count == 0) && !string.IsNullOrEmpty(cmdLine))
                {
                    actionData[ActionDataKeys.ActionName] = string.Empty;
                    actionData[ActionDataKeys.Command] = cmdLine;
                }
            }
            else
            {
                actionData = session.CustomActionData;

                // Deferred mode has no fallback, so empty CustomActionData stops the action here.
                if (actionData.Count == 0)
                {
                    throw new InvalidOperationException(@"Failed to get command line data");
                }
            }

            return actionData;
        }

        private void LoadFrom(CustomActionData source)
        {
            if (source == null)
            {
                throw new ArgumentNullException(nameof(source));
            }

            // Blank values are skipped, so an empty key keeps its default, such as the initial
            // timeout.
            foreach (var kvp in source.Where(kvp => !string.IsNullOrWhiteSpace(kvp.Value)))
            {
                switch (kvp.Key)
                {
                    case ActionDataKeys.Command:

                        var matches = cmdLinePattern.Matches(kvp.Value);
                        if (matches.Count != 1)
                        {
                            throw new InvalidOperationException(@"Invalid command line");
                        }
                        var app = matches[0].Groups["app"].Value;

                        // The working directory defaults to the executable's folder, and to the
                        // current directory when GetDirectoryName returns null, as for a root
                        // path. Because both cases assign it, whichever of Command and
                        // WorkingDirectory is enumerated later wins.
                        this.WorkingDirectory = Path.GetDirectoryName(app) ?? Environment.CurrentDirectory;
                        this.Command = kvp.Value;

                        break;

                    case ActionDataKeys.WorkingDirectory:

                        this.WorkingDirectory = kvp.Value;

                        break;

                    case ActionDataKeys.DelegatedUser:

                        // "alice:2" gives user alice with session 2. "alice" or "alice:" leaves
                        // the id group unmatched, so the first active WTS session is used; First
                        // throws when there is none.
                        var userNameMatches = runContextPattern.Matches(kvp.Value);
                        if (userNameMatches.Count != 1)
                        {
                            throw new InvalidOperationException(@"Invalid app run context: '" + kvp.Value + @"'");
                        }

                        this.UserName = userNameMatches[0].Groups["name"].Value;
                        this.SessionId = userNameMatches[0].Groups["id"].Success ?
                            int.Parse(userNameMatches[0].Groups["id"].Value) :
                            WinApi.EnumWtsSessions().First(info => info.State == WinApi.WTS_CONNECTSTATE_CLASS.WTSActive).SessionID;
                        break;

                    case ActionDataKeys.DelegatedUserPwd:
                    case ActionDataKeys.ProtectedPassword:

                        this.Password = new SecureString();
                        // The second argument is true only for the ProtectedPwd key, which tells
                        // Set whether the value is in protected or plain form.
                        this.Password.Set(kvp.Value, kvp.Key.Equals(ActionDataKeys.ProtectedPassword));

                        break;

                    case ActionDataKeys.Errors:

                        // The serialized array replaces any map built earlier and is keyed by exit
                        // code; ToDictionary throws on duplicate codes.
                        this.Errors = source.GetObject<SmartExecError[]>(ActionDataKeys.Errors).ToDictionary(e => e.Error);

                        break;

                    case ActionDataKeys.Timeout:

                        int t;
                        // Values below -1 are clamped to -1 (infinite), e.g. -5 becomes -1;
                        // unparseable text gives DefaultTimeout. ToCustomActionData writes the
                        // value serialized (AddObject), so that form is read back with GetObject.
                        var timeout = kvp.Value.StartsWith("<") ? source.GetObject<int>(kvp.Key).ToString() : kvp.Value;
                        this.Timeout = int.TryParse(timeout, out t) ? t < InfiniteTimeout ? InfiniteTimeout : t : DefaultTimeout;
                        break;

                    case ActionDataKeys.ActionName:

                        // ничего не делать, данные читаются в вызывающем методе
                        break;

                    default:

                        // Any key outside the known set fails the load, so the action data may
                        // contain only those keys.
                        throw new InvalidOperationException(@"Unknown action parameter: " + kvp.Key);
                }
            }

            // A command is required; data with only other keys, or with a blank Command, fails
            // here.
            if (string.IsNullOrEmpty(this.Command))
            {
                throw new InvalidOperationException("Command line is not defined.");
            }
        }

        private void LoadErrors(Session session, string actionName)
        {
            if (string.IsNullOrEmpty(actionName))
            {
                return;
            }

            // The action name is bound as the query parameter, so only that action's mappings are
            // read.
            using (var view = session.Database.OpenView(@"SELECT `Action`, `Error`, `Type`, `Message` FROM `SmartQtExecErrors` WHERE `Action` = ?  ORDER BY `Action`"))
            using (var parameters = new Record(actionName))
            {
                view.Execute(parameters);

                foreach (var record in view)
                {
                    // A null Error column is registered as code 0. Two rows with the same code for
                    // one action make RegisterError throw.
                    this.RegisterError(
                        record.GetNullableInteger("Error") ?? 0,
                        record.GetInteger("Type"),
                        session.Format(record.GetString("Message"))
                        );
                }
            }
        }
    }
}
