/*
 * Tests SmartQtExec and SmartQuietExecCommandInfo. SmartQtExec runs a command line taken from a
 * property or from deferred custom action data and maps its exit code to a message in the
 * SmartQtExecErrors table. SmartQuietExecCommandInfo parses that data. Answers to the messages
 * come from a queue on the session, so each test sets the user's responses in advance and can
 * check that they were used up.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Brarovo.Deployment.CustomActions;
using WixToolset.Dtf.WindowsInstaller;
using Xunit;

namespace Brarovo.Tests.Deployment
{
    public class SmartQtExecActionsTests
    {
        /// <summary>
        /// The Tool rows cover exit codes 3, 4 and 5, each with a different Type. The Other row
        /// lets the prepare test show that an action without a command property gets no data.
        /// [NAME] in a message is formatted from the session's NAME property.
        /// </summary>
        private const string ErrorsTable =
            "CREATE TABLE `SmartQtExecErrors` (`Action` TEXT, `Error` INTEGER, `Type` INTEGER, `Message` TEXT);\n" +
            "INSERT INTO `SmartQtExecErrors` VALUES ('Tool', 3, 16777221, 'Tool [NAME] is busy');\n" +
            "INSERT INTO `SmartQtExecErrors` VALUES ('Tool', 4, 33554432, 'Tool [NAME] is old');\n" +
            "INSERT INTO `SmartQtExecErrors` VALUES ('Tool', 5, 0, 'Tool [NAME] is broken');\n" +
            "INSERT INTO `SmartQtExecErrors` VALUES ('Other', 1, 0, 'Other failed');\n";

        /// <summary>
        /// The property read for the command line depends on the bitness of the test process, so
        /// the tests set whichever one the action will look for.
        /// </summary>
        private static readonly string CommandLineProperty = Environment.Is64BitProcess ? "QtExec64CmdLine" : "QtExecCmdLine";

        private static Session Immediate(string commandLine, params MessageResult[] answers)
        {
            var session = InstallerPackage.Open(ErrorsTable, new Dictionary<string, string> { [CommandLineProperty] = commandLine, ["NAME"] = "db" });
            session.Answers = new Queue<MessageResult>(answers);
            return session;
        }

        [Fact]
        public void SmartQtExec_MapsTheExitCodeToItsMessage()
        {
            // Exit code 3 maps to the "busy" row. Answering OK there gives UserExit, and the
            // single queued answer must be consumed.
            var session = Immediate("Action=Tool;Command=\"/bin/sh\" -c \"exit 3\"", MessageResult.OK);

            Assert.Equal(ActionResult.UserExit, SmartQtExecActions.SmartQtExec(session));
            Assert.Equal("3", session["SmartQtExecExitCode"]);
            Assert.Empty(session.Answers);
        }

        [Fact]
        public void SmartQtExec_RunsTheCommandAgainOnRetry()
        {
            var counter = Path.Combine(InstallerPackage.NewFolder(), "runs");
            // The doubled ";;" keeps a literal semicolon inside the Command value, so the shell
            // appends a line and exits 4. The first answer, Retry, reruns the command, and the
            // second, OK, ends in Success, leaving two lines in the counter file.
            var session = Immediate($"Action=Tool;Command=\"/bin/sh\" -c \"echo run >> {counter};; exit 4\"", MessageResult.Retry, MessageResult.OK);

            Assert.Equal(ActionResult.Success, SmartQtExecActions.SmartQtExec(session));
            Assert.Equal(2, File.ReadAllLines(counter).Length);
        }

        /// <summary>
        /// With OK, the outcome follows the exit code's row: 3 gives UserExit, 4 Success, and 5 or
        /// an unlisted 9 Failure. Cancel, Abort, Ignore, None and Error override that outcome, and
        /// exit code 0 gives Success even with Abort queued.
        /// </summary>
        [Theory]
        [InlineData(3, MessageResult.OK, ActionResult.UserExit)]
        [InlineData(4, MessageResult.OK, ActionResult.Success)]
        [InlineData(5, MessageResult.OK, ActionResult.Failure)]
        [InlineData(9, MessageResult.OK, ActionResult.Failure)]
        [InlineData(3, MessageResult.Cancel, ActionResult.UserExit)]
        [InlineData(3, MessageResult.Abort, ActionResult.Failure)]
        [InlineData(3, MessageResult.Ignore, ActionResult.Success)]
        [InlineData(4, MessageResult.None, ActionResult.UserExit)]
        [InlineData(3, MessageResult.Error, ActionResult.Failure)]
        [InlineData(0, MessageResult.Abort, ActionResult.Success)]
        public void SmartQtExec_ResultFollowsTheAnswerAndSeverity(int exitCode, MessageResult answer, ActionResult expected)
        {
            var session = Immediate($"Action=Tool;Command=\"/bin/sh\" -c \"exit {exitCode}\"", answer);

            Assert.Equal(expected, SmartQtExecActions.SmartQtExec(session));
            Assert.Equal(exitCode.ToString(), session["SmartQtExecExitCode"]);
        }

        [Fact]
        public void SmartQtExec_ABareCommandLineDoesNotWait()
        {
            var marker = Path.Combine(InstallerPackage.NewFolder(), "done");
            // Without the Action= prefix, the action returns before the one-second sleep ends. The
            // marker file does not exist yet and no exit code is stored.
            var session = Immediate($"\"/bin/sh\" -c \"sleep 1; touch {marker}\"");

            Assert.Equal(ActionResult.Success, SmartQtExecActions.SmartQtExec(session));
            Assert.False(File.Exists(marker));
            Assert.Equal(string.Empty, session["SmartQtExecExitCode"]);
        }

        [Fact]
        public void SmartQtExec_ACommandPastItsTimeoutGivesTheUnexpectedExitMessage()
        {
            // A timeout of 200 cuts off the five-second sleep. The action then stores int.MinValue
            // as the exit code and fails after the one OK answer.
            var session = Immediate("Action=Tool;Command=\"/bin/sh\" -c \"sleep 5\";Timeout=200", MessageResult.OK);

            Assert.Equal(ActionResult.Failure, SmartQtExecActions.SmartQtExec(session));
            Assert.Equal(int.MinValue.ToString(), session["SmartQtExecExitCode"]);
        }

        [Fact]
        public void SmartQtExecPrepareDeffered_PacksTheDataTheDeferredRunUses()
        {
            var session = InstallerPackage.Open(ErrorsTable, new Dictionary<string, string>
            {
                ["Tool"] = "\"/bin/sh\" -c \"exit 4\"",
                ["NAME"] = "db",
                ["QtExecCmdTimeout"] = "30000"
            });

            // Preparing packs into the Tool property the timeout from QtExecCmdTimeout and the
            // Tool rows of the errors table, with their messages already formatted. Other has no
            // command property and stays empty.
            Assert.Equal(ActionResult.Success, SmartQtExecActions.SmartQtExecPrepareDeffered(session));
            Assert.Equal(string.Empty, session["Other"]);
            var data = new CustomActionData(session["Tool"]);
            Assert.Equal(30000, data.GetObject<int>("Timeout"));
            // DefaultTimeout is set to a value other than 30000 so the next assertion proves that
            // Create reads the packed timeout rather than the default.
            SmartQuietExecCommandInfo.DefaultTimeout = 60000; // as in the process a deferred action runs in
            Assert.Equal(30000, SmartQuietExecCommandInfo.Create(new Session(session.Database, data)).Timeout);
            Assert.Equal(new[] { "Tool db is broken", "Tool db is busy", "Tool db is old" },
                data.GetObject<SmartExecError[]>("Errors").Select(e => e.Message).OrderBy(m => m));

            // A session built from the packed data runs as the deferred action: the command exits
            // 4, and the "old" row answered with OK gives Success.
            var deferred = new Session(session.Database, data) { Answers = new Queue<MessageResult>(new[] { MessageResult.OK }) };
            Assert.Equal(ActionResult.Success, SmartQtExecActions.SmartQtExec(deferred));
            Assert.Empty(deferred.Answers);
        }

        [Fact]
        public void SmartQtExec_DeferredWithoutDataFails()
        {
            // With empty custom action data there is neither a command line nor packed data, and
            // the test expects Failure.
            var session = new Session(InstallerPackage.Open(ErrorsTable).Database, new CustomActionData());

            Assert.Equal(ActionResult.Failure, SmartQtExecActions.SmartQtExec(session));
        }

        /// <summary>
        /// Create throws for an unknown key, for a Command whose path is not quoted, and for data
        /// with no Command at all.
        /// </summary>
        [Theory]
        [InlineData("Command=\"/bin/true\";Bogus=1")]
        [InlineData("Command=/bin/true")]
        [InlineData("WorkingDirectory=/tmp")]
        public void CommandInfo_RejectsInvalidData(string data)
        {
            Assert.Throws<InvalidOperationException>(() => SmartQuietExecCommandInfo.Create(InstallerPackage.Open(ErrorsTable), data));
        }

        /// <summary>
        /// -5 is expected to become -1, while blank or unparsable timeouts fall back to
        /// DefaultTimeout, read at assertion time. A blank WorkingDirectory falls back to the
        /// command's directory, "/usr/bin", and keys may appear in any order.
        /// </summary>
        [Theory]
        [InlineData("Command=\"/usr/bin/env\" A=1;Timeout=-5", -1, "/usr/bin")]
        [InlineData("Command=\"/usr/bin/env\";Timeout= ;WorkingDirectory=  ", null, "/usr/bin")]
        [InlineData("WorkingDirectory=/tmp;Command=\"/usr/bin/env\";Timeout=abc", null, "/tmp")]
        public void CommandInfo_ParsesTimeoutAndKeepsDefaultsForBlankValues(string data, int? timeout, string workingDirectory)
        {
            var deferred = new Session(InstallerPackage.Open("").Database, new CustomActionData(data));

            var info = SmartQuietExecCommandInfo.Create(deferred);

            Assert.Equal(timeout ?? SmartQuietExecCommandInfo.DefaultTimeout, info.Timeout);
            Assert.Equal(workingDirectory, info.WorkingDirectory);
        }
    }
}
