/*
 * Sends an exception report as an XML body to the configured bug-report URL. One exception type is
 * throttled, so a burst of it produces at most one report per configured interval. SendMessage
 * decides whether to report, SendImpl builds the request and writes the body, and the caller's
 * GetResponse performs the exchange. The only state is the time of the last throttled report, held
 * by the shared instance. Any failure while building or sending is logged and swallowed, so
 * callers never get an exception from reporting.
 */
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Xml;
using Brarovo.Front.Api.Transport.Extensions;

namespace Brarovo.Front.Api.Transport.Infrastructure
{
    public sealed class BugReportNotifier
    {
        /// <summary>
        /// Time of the last sent report for the throttled exception type. It is null until one is
        /// sent, and it is set only after a successful send, so a failed send lets the next
        /// occurrence try again.
        /// </summary>
        private DateTime? lastSpecifyExceptionDateTime;

        private static readonly Lazy<BugReportNotifier> CachedInstance = new Lazy<BugReportNotifier>();

        /// <summary>
        /// Gets the instance of BugReportNotifier.
        /// </summary>
        public static BugReportNotifier Instance { get; } = CachedInstance.Value;

        /// <summary>
        /// Sends the message to BugReportUrl
        /// </summary>
        public void SendMessage(Exception exception, ReportExceptionType errorType)
        {
            try
            {
                //the system can generate many specify exceptions and send many bug reports in this case.
                //we will ignore this specify exception and dont't send bug report for it in this case.
                if (IsSpecifyException(exception) && !IsSpecifyExceptionNullOrMore(lastSpecifyExceptionDateTime))
                {
                    PluginContextEx.Log.Warn($"Exception was ignored for report sending. " +
                                             $"ExceptionType = {exception.GetType()}, ExceptionMessage = {exception.Message}");

                    return;
                }

                // SendImpl only writes the body; GetResponse sends it and waits for the reply, and
                // closing the response frees the connection. A failure here skips the timestamp
                // update below.
                SendImpl(exception, errorType).GetResponse().Close();
                PluginContextEx.Log.Info("Error report was sent.");

                if (IsSpecifyException(exception) && IsSpecifyExceptionNullOrMore(lastSpecifyExceptionDateTime))
                {
                    lastSpecifyExceptionDateTime = DateTime.Now;
                }

                bool IsSpecifyException(Exception e)
                {
                    return e is RabbitMQ.Client.Exceptions.BrokerUnreachableException;
                }

                bool IsSpecifyExceptionNullOrMore(DateTime? lastDateTime)
                {
                    // True when no throttled report has been sent yet, or when more than the
                    // configured interval has passed since the last one. The configured value is
                    // compared as a TimeSpan.
                    return lastDateTime.HasValue &&
                           DateTime.Now.Subtract(lastDateTime.Value) > PluginContextEx.Config.BugReportNotifierForSpecifyExceptionIntervalMinutes ||
                           !lastDateTime.HasValue;
                }
            }
            catch (Exception ex)
            {
                PluginContextEx.Log.Error(@"Sending error report failed.", ex);
            }
        }

        private HttpWebRequest SendImpl(Exception exception, ReportExceptionType errorType)
        {
            // send report
            var request = (HttpWebRequest)WebRequest.Create(PluginContextEx.Config.BugReportUrl);
            request.Method = "POST";
            request.ContentType = "application/x-www-form-urlencoded";
            request.Credentials = CredentialCache.DefaultNetworkCredentials;

            var host = PluginContext.Operations.GetHostRestaurant();
            // Takes the first address the local host name resolves to, whatever its address
            // family.
            var ip = Dns.GetHostEntry(Dns.GetHostName()).AddressList[0];
            var versionInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
            var comment = $"TerminalGroupId: {PluginContextEx.Config.TerminalGroup.Id}";

            // Both usings end when the method returns, so the writer and the request stream are
            // flushed and closed before the caller calls GetResponse, which needs the body
            // complete.
            using var requestStream = request.GetRequestStream();
            using var xmlWriter = new XmlTextWriter(requestStream, Encoding.UTF8);
            xmlWriter.WriteStartElement(@"bugreport");
            // A null exception still produces a report, with empty text.
            WriteText(xmlWriter, "text", exception != null ? exception.ToString() : string.Empty);
            // "g" is the culture's short date and time pattern, so this text depends on the
            // machine's locale.
            WriteText(xmlWriter, "date", DateTime.Now.ToString("g"));
            WriteText(xmlWriter, "comment", comment);
            WriteText(xmlWriter, "errortype", Enum.GetName(typeof(ReportExceptionType), errorType));
            WriteText(xmlWriter, "server", host.CompanyName);
            WriteText(xmlWriter, "ip", ip.ToString());
            WriteText(xmlWriter, "ComputerName", Environment.MachineName);
            WriteText(xmlWriter, "UserDomainName", Environment.UserDomainName);
            WriteText(xmlWriter, "UserName", Environment.UserName);
            // Only whole hours of the standard offset are sent: a +05:30 zone is reported as "5",
            // and daylight saving is not reflected.
            WriteText(xmlWriter, "TimeZone", TimeZoneInfo.Local.BaseUtcOffset.Hours.ToString());
            WriteText(xmlWriter, "ClientType", "Brarovo.Front.Api.Transport");
            WriteText(xmlWriter, "Version", versionInfo.FileVersion);

            // The user is looked up last, after all host data is written. If this lookup throws,
            // SendMessage's catch logs it and GetResponse is never reached.
            var credentials = PluginContext.Operations.GetCredentials();
            var user = PluginContext.Operations.GetUser(credentials);
            WriteText(xmlWriter, "user", user.Name);

            xmlWriter.WriteEndElement();
            return request;
        }

        /// <summary>
        /// Writes one child element; the XML writer escapes the text.
        /// </summary>
        private void WriteText(XmlWriter xmlWriter, string tag, string text)
        {
            xmlWriter.WriteStartElement(tag);
            xmlWriter.WriteString(text);
            xmlWriter.WriteEndElement();
        }
    }
}
