/*
 * The sleep and wake requests of the control bus (ControlBusClient.GoToSleep and WakeUp): going to
 * sleep ends the error-monitoring session and writes out the telemetry batch; waking up starts a
 * new session.
 */
namespace Zalbevan.Service
{
    using System;

    public partial class ControlBusMessageHandler
    {
        public Object GoingToSleep(ZalbevanMessageRequest request)
        {
            Tracer.Trace($"Going to sleep, told by client {request.ClientId}");
            SentryErrorMonitoring.EndSession();
            ScarifTelemetry.Instance.Flush();
            SentryErrorMonitoring.Flush();
            return true;
        }

        public Object WakingUp(ZalbevanMessageRequest request)
        {
            Tracer.Trace($"Waking up, told by client {request.ClientId}");
            SentryErrorMonitoring.StartSession();
            return true;
        }
    }
}
