using System.Timers;

namespace Melmeto.CloudSignatureUpdateAgent.Time
{
    /// <summary>
    /// A repeating timer that calls one handler each interval until it is stopped.
    /// </summary>
    internal interface ITimer
    {
        void StartTimer(ElapsedEventHandler elapsedEventHandler, double interval, object stateInfo);

        void StopTimer();
    }
}
