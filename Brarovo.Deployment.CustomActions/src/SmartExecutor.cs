/*
 * Starts a command's process: Create ignores the command info and returns a new executor, and
 * Start logs the file name and arguments through Trace before calling Process.Start.
 */
using System.Diagnostics;

namespace Brarovo.Deployment.CustomActions
{
    /// <summary>
    /// Запускает процесс команды.
    /// </summary>
    internal sealed class SmartExecutor
    {
        public static SmartExecutor Create(SmartQuietExecCommandInfo cmdInfo)
        {
            return new SmartExecutor();
        }

        public Process Start(ProcessStartInfo startInfo)
        {
            Trace.TraceInformation("Starting: {0} {1}", startInfo.FileName, startInfo.Arguments);
            return Process.Start(startInfo);
        }
    }
}
