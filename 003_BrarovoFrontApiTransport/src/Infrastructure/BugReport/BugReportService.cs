using System;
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
    /// report params allow them (before the first handshake they do).
    /// </summary>
    public sealed class BugReportService : IBugReportService
    {
        private BugReportParams bugReportParams;
        private Guid? organizationId;

        public void UpdateParams(BugReportParams newParams, Guid? newOrganizationId)
        {
            bugReportParams = newParams;
            organizationId = newOrganizationId;
        }

        public void SendError(ReportErrorCode errorCode, Type exceptionType = null)
        {
            if (bugReportParams != null && !bugReportParams.Enabled)
                return;
            var error = new HandshakeErrorReport($"{errorCode}; organization: {organizationId}; exception: {exceptionType?.FullName}");
            PluginContextEx.BugReportNotifier.SendMessage(error, ReportExceptionType.Handshake);
        }

        private sealed class HandshakeErrorReport : Exception
        {
            public HandshakeErrorReport(string message) : base(message)
            {
            }
        }
    }
}
