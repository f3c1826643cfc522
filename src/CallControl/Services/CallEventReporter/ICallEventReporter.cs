/*
 * Outbound sink for call events and the overall in-call flag.
 */
using CallControl.CallControlProvider;

namespace CallControl.Services.CallEventReporter
{
    public interface ICallEventReporter
    {
        void ReportCallEvent(CallInfo callInfo);
        void ReportInCallStateChanged(bool isInCall);
    }
}
