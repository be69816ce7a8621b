/*
 * Provides two installer custom actions. SmartQtExec rebuilds a command description from the
 * session, starts the process, and, when exit-code mappings exist, waits with a timeout. It then
 * turns a non-zero exit code into a message whose answer decides the action result or causes a
 * rerun. SmartQtExecPrepareDeffered reads the SmartQtExecErrors table grouped by action and writes
 * each configured action's command, settings and mappings into the property of the same name. A
 * deferred SmartQtExec can then rebuild everything from its CustomActionData alone.
 */
using System;
using System.Diagnostics;
using WixToolset.Dtf.WindowsInstaller;

namespace Brarovo.Deployment.CustomActions
{
    public static class SmartQtExecActions
    {
        [CustomAction]
        public static ActionResult SmartQtExec(Session session)
        {
            ActionResult actionResult = ActionResult.Success;

            var isDefferedMode = session.IsDefferedMode();

            Trace.Listeners.Add(new SetupSessionCustomActionListner(session, "SmartQtExec"));
            Trace.TraceInformation("Action mode: {0}", isDefferedMode ? "deffered" : "immediate");

            try
            {
                var cmdInfo = SmartQuietExecCommandInfo.Create(session);

                var exitCode = 0;   // assume success;

                // Properties are written only in immediate mode, because deferred actions cannot
                // set them. Clearing first means a failure before the process exits leaves an
                // empty value rather than one from an earlier run.
                if (!isDefferedMode)
                {
                    session["SmartQtExecExitCode"] = string.Empty;
                }

                SmartExecError errorInfo;
                do
                {
                    // The start info is rebuilt on every pass, so a retry launches a fresh
                    // process.
                    var startInfo = cmdInfo.GetStartupInfo();
                    using (var process = SmartExecutor.Create(cmdInfo).Start(startInfo))
                    {
                        // CanWaitForExit is false when no exit-code mapping is registered; the
                        // action then neither waits nor checks the code, and the result stays
                        // Success.
                        if (!cmdInfo.CanWaitForExit)
                        {
                            Trace.TraceInformation("Continue action without waiting process exit.");
                            break;
                        }

                        Trace.TraceInformation("Waiting for process exit...");
                        // Timeout is in milliseconds; -1 makes WaitForExit wait without limit.
                        process.WaitForExit(cmdInfo.Timeout);

                        if (!process.HasExited)
                        {
                            Trace.TraceWarning("Procecess timeout exceeded. Terminating action with error.");
                            process.Kill();
                            // int.MinValue marks a timeout. Being non-zero, it goes through
                            // ResolveExitCode, which reports it as an unexpected code unless a
                            // mapping for that exact value exists.
                            exitCode = int.MinValue;
                        }
                        else
                        {
                            exitCode = process.ExitCode;
                        }
                    }

                    if (!isDefferedMode)
                    {
                        // With "D" formatting a timeout is stored as "-2147483648".
                        session["SmartQtExecExitCode"] = exitCode.ToString("D");
                    }

                    // A zero exit leaves the loop with actionResult still at its initial Success.
                    if (exitCode == 0)
                    {
                        break;
                    }

                    // The loop repeats only when TryGetActionResult returns false, which happens
                    // when the user answers Retry.
                    errorInfo = cmdInfo.ResolveExitCode(exitCode);
                } while (!TryGetActionResult(session, errorInfo, out actionResult)); //retry

                session.Log("Command returned actual exit code {0}. It will be translated to {1} due to error code mapping.", exitCode, actionResult);
            }
            catch (Exception ex)
            {
                Trace.TraceError(ex.ToString());
                actionResult = ActionResult.Failure;
            }

            Trace.TraceInformation("End action.");

            return actionResult;
        }

        [CustomAction]
        public static ActionResult SmartQtExecPrepareDeffered(Session session)
        {
            Trace.Listeners.Add(new SetupSessionCustomActionListner(session, "SmartQtExecPrepareDeffered"));

            // Если не определён формат QtExecCmdTimeout, 
            // то будет использоваться значение по умолчанию
            SmartQuietExecCommandInfo.DefaultTimeout = SmartQuietExecCommandInfo.GetDefaultTimeout(session);

            // Ordering by Action keeps each action's rows together, so a change in the Action
            // column marks the end of one group.
            using (var view = session.Database.OpenView(@"SELECT `Action`, `Error`, `Type`, `Message` FROM `SmartQtExecErrors` ORDER BY `Action`"))
            {
                var currentActionName = string.Empty;
                SmartQuietExecCommandInfo cmdInfo = null;

                view.Execute();

                foreach (var record in view)
                {
                    // On a new action, the finished previous group is written out first; its
                    // property, named after the action, becomes that deferred action's
                    // CustomActionData.
                    if (!currentActionName.Equals(record["Action"]))
                    {
                        if (cmdInfo != null)
                        {
                            var actionData = cmdInfo.ToCustomActionData();
                            session[currentActionName] = actionData.ToString();

                            cmdInfo = null;
                        }

                        currentActionName = record["Action"].ToString();
                        // Rows of actions whose property is not set are skipped, because cmdInfo
                        // stays null until the next action name.
                        if (!session.IsPropertySet(currentActionName))
                        {
                            continue;
                        }

                        // The property's existing value, either a plain quoted command line or
                        // earlier action data, is parsed by the string overload of Create.
                        cmdInfo = SmartQuietExecCommandInfo.Create(session, session[currentActionName]);
                    }

                    if (cmdInfo != null)
                    {
                        var error = record.GetNullableInteger("Error");
                        var errType = record.GetInteger("Type");
                        // The message is formatted here, in immediate mode, so property references
                        // are resolved before the data is handed to the deferred action.
                        var msg = session.Format(record.GetString("Message"));

                        cmdInfo.RegisterError(error, errType, msg);
                    }
                }

                // The last group has no following action to trigger its write, so it is flushed
                // after the loop.
                if (cmdInfo != null)
                {
                    session[currentActionName] = cmdInfo.ToCustomActionData().ToString();
                }
            }

            Trace.TraceInformation("end action");

            return ActionResult.Success;
        }

        /// <summary>
        /// Shows the mapped message with errorInfo.Type as the message type and converts the user's
        /// answer into an action result. It returns false only for Retry, telling the caller to run
        /// the command again.
        /// </summary>
        private static bool TryGetActionResult(this Session session, SmartExecError errorInfo, out ActionResult actionResult)
        {
            var hasResult = true;

            var infoRecord = new Record(1);
            // Field 0 carries the text shown for the message.
            infoRecord.SetString(0, errorInfo.Message);

            var messageResult = session.Message((InstallMessage)errorInfo.Type, infoRecord);
            infoRecord.Dispose();
            // Error and None are not user choices, so only other answers are logged as decisions.
            if (!messageResult.Equals(MessageResult.Error) && !messageResult.Equals(MessageResult.None))
            {
                Trace.TraceInformation("Interactive user decision: {0}", messageResult);
            }

            switch (messageResult)
            {
                case MessageResult.Error:
                    throw new InstallerException("An error was found in the message handler.");

                case MessageResult.None:
                    Trace.TraceInformation("Command exit code is {0}. Translated message: {1}.", errorInfo.Error, errorInfo.Message);
                    // A None answer ends the action as a user exit.
                    actionResult = ActionResult.UserExit;
                    break;

                case MessageResult.OK:
                    // For OK, the mapping's severity decides: Fatal fails the install, Error ends
                    // it as a user exit, and the rest continue.
                    switch (errorInfo.Severity)
                    {
                        case ExecErrorSeverityLevel.Fatal:
                            actionResult = ActionResult.Failure;
                            break;

                        case ExecErrorSeverityLevel.Error:
                            actionResult = ActionResult.UserExit;
                            break;

                        case ExecErrorSeverityLevel.Warning:
                        case ExecErrorSeverityLevel.UserRequest:
                        case ExecErrorSeverityLevel.Info:
                            actionResult = ActionResult.Success;
                            break;

                        default:
                            throw new ArgumentOutOfRangeException("Error.Severity");
                    }

                    break;

                case MessageResult.Cancel:
                    actionResult = ActionResult.UserExit;
                    break;

                case MessageResult.Abort:
                    actionResult = ActionResult.Failure;
                    break;

                case MessageResult.Retry:
                    actionResult = ActionResult.Failure;
                    // Failure is only a placeholder here; the caller reruns the command and a
                    // later answer sets the final result.
                    hasResult = false;
                    break;

                case MessageResult.Ignore:
                case MessageResult.Yes:
                case MessageResult.No:
                    actionResult = ActionResult.Success;
                    break;

                default:
                    throw new InstallerException($"Unknown message result: {messageResult}");
            }

            return hasResult;
        }
    }
}
