using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using Brarovo.Deployment.CustomActions.Common;
using WixToolset.Dtf.WindowsInstaller;

namespace Brarovo.Deployment
{
    /// <summary>
    /// Helpers over the installer session shared by the custom actions.
    /// </summary>
    public static class SessionExtensions
    {
        private static readonly Regex propertyNameRegex = new Regex(@"^[A-Za-z_][A-Za-z0-9_.]*$", RegexOptions.Compiled);

        /// <summary>
        /// Sends Trace output to the installer log until the result is disposed.
        /// </summary>
        public static IDisposable AttachCustomActionTracing(this Session session, string actionName)
        {
            var listener = new SetupSessionCustomActionListner(session, actionName);
            Trace.Listeners.Add(listener);
            return new TracingScope(listener);
        }

        /// <summary>
        /// Escapes square brackets so the log's formatting shows them as text.
        /// </summary>
        public static string EscapeBrackets(this string text)
        {
            return text == null ? null : Regex.Replace(text, @"[\[\]]", match => "[\\" + match.Value + "]");
        }

        public static T GetObjectFromProperty<T>(this Session session, string propertyName)
        {
            using (var reader = new StringReader(session[propertyName]))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
            }
        }

        public static bool IsPropertySet(this Session session, string propertyName)
        {
            return !string.IsNullOrEmpty(session[propertyName]);
        }

        public static bool IsDefferedMode(this Session session)
        {
            return session.GetMode(InstallRunMode.Scheduled);
        }

        public static bool IsValidInstallerPropertyName(this string name)
        {
            return !string.IsNullOrEmpty(name) && propertyNameRegex.IsMatch(name);
        }

        /// <summary>
        /// Adds a temporary row to the RemoveFile table; a null file name removes the folder itself.
        /// </summary>
        public static void ScheduleRemoveFile(this Session session, string component, string dirProperty, string fileName, RemoveFileModes mode)
        {
            InsertTemporary(session, "RemoveFile", NewFileKey(), component, fileName, dirProperty, (int)mode);
        }

        /// <summary>
        /// Adds a temporary row to the MoveFile table; a null destination name keeps the source name.
        /// </summary>
        public static void ScheduleMoveFile(this Session session, string component, string sourceDirProperty, string sourceName,
            string destDirProperty, string destName, MoveFileModes mode)
        {
            InsertTemporary(session, "MoveFile", NewFileKey(), component, sourceName, destName, sourceDirProperty, destDirProperty, (int)mode);
        }

        internal static void InsertTemporary(Session session, string tableName, params object[] fields)
        {
            using (var view = session.Database.OpenView(session.Database.Tables[tableName].SqlSelectString))
            using (var record = new Record(fields))
            {
                view.Execute();
                view.InsertTemporary(record);
            }
        }

        private static string NewFileKey()
        {
            return "_" + Guid.NewGuid().ToString("N").ToUpperInvariant();
        }

        private sealed class TracingScope : IDisposable
        {
            private readonly TraceListener listener;

            public TracingScope(TraceListener listener)
            {
                this.listener = listener;
            }

            public void Dispose()
            {
                Trace.Listeners.Remove(listener);
                listener.Dispose();
            }
        }
    }
}
