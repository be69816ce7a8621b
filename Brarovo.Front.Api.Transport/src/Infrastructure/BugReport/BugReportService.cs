/*
 * Keeps the latest bug report params and organization id given by UpdateParams. On SendError it
 * builds a message from the error code, organization and exception type, and passes it to
 * BugReportNotifier as a handshake report. The throttle times are kept per instance, so each
 * instance counts its own intervals.
 */
using System;
using System.Collections.Generic;
using braratroTransport.TransportService.Contracts;

namespace Brarovo.Front.Api.Transport.Infrastructure.BugReport
{
    public enum ReportErrorCode
    {
        HandshakeExchangeDisabled,
        HandshakeInvalidFingerPrints,
        HandshakeExternalSystemNotFound,
        HandshakeErrorUnknown
    }

    public interface IBugReportService
    {
        void UpdateParams(BugReportParams bugReportParams, Guid? organizationId);
        void SendError(ReportErrorCode errorCode, Type exceptionType = null);
    }

    /// <summary>
    /// Error reports of the handshake, sent through BugReportNotifier while the handshake's bug
    /// report params allow them (before the first handshake they do). The handshake repeats, so each
    /// error code is reported once per the config's bug report interval.
    /// </summary>
    public sealed class BugReportService : IBugReportService
    {
        private readonly Dictionary<ReportErrorCode, DateTime> lastSent = new Dictionary<ReportErrorCode, DateTime>();
        private BugReportParams bugReportParams;
        private Guid? organizationId;

        public void UpdateParams(BugReportParams newParams, Guid? newOrganizationId)
        {
            bugReportParams = newParams;
            organizationId = newOrganizationId;
        }

        public void SendError(ReportErrorCode errorCode, Type exceptionType = null)
        {
            // Null params, as before the first UpdateParams, let reports through; only params with
            // Enabled false stop them.
            if (bugReportParams != null && !bugReportParams.Enabled)
                return;
            // A report within the interval of the last one with the same code is only logged as
            // ignored; with the default 60 minutes, an error at 10:00 blocks that code until just
            // after 11:00.
            if (lastSent.TryGetValue(errorCode, out var last) && DateTime.Now - last <= PluginContextEx.Config.BugReportNotifierForSpecifyExceptionIntervalMinutes)
            {
                PluginContextEx.Log.Warn($"Error report {errorCode} was ignored: one was sent at {last}.");
                return;
            }
            // The time is stored before sending, so a send that throws still counts toward the
            // interval.
            lastSent[errorCode] = DateTime.Now;
            // An organization id or exception type that is null leaves its part of the message
            // empty.
            var error = new HandshakeErrorReport($"{errorCode}; organization: {organizationId}; exception: {exceptionType?.FullName}");
            PluginContextEx.BugReportNotifier.SendMessage(error, ReportExceptionType.Handshake);
        }

        /// <summary>
        /// Carries only the message text; it is created to be passed to the notifier, never thrown.
        /// </summary>
        private sealed class HandshakeErrorReport : Exception
        {
            public HandshakeErrorReport(string message) : base(message)
            {
            }
        }
    }
}
