using System.Diagnostics;
using System.Text;
using WixToolset.Dtf.WindowsInstaller;

namespace Brarovo.Deployment
{
    /// <summary>
    /// Writes Trace output to the installer log, one line per message, prefixed with the action name.
    /// </summary>
    public sealed class SetupSessionCustomActionListner : TraceListener
    {
        private readonly Session session;
        private readonly string actionName;
        private readonly StringBuilder line = new StringBuilder();

        public SetupSessionCustomActionListner(Session session, string actionName)
        {
            this.session = session;
            this.actionName = actionName;
        }

        public override void Write(string message)
        {
            line.Append(message);
        }

        public override void WriteLine(string message)
        {
            line.Append(message);
            session.Log("{0}: {1}", actionName, line);
            line.Clear();
        }
    }
}
