/*
 * Wraps a System.Timers.Timer so that one handler, chosen at start, receives its Elapsed events,
 * and keeps a caller's state object alongside.
 */
using System;
using System.Timers;

namespace Melmeto.CloudSignatureUpdateAgent.Time
{
    internal class Timer : ITimer, IDisposable
    {
        private readonly System.Timers.Timer _timer;

        public object StateInfo { get; private set; }
        private ElapsedEventHandler ElapsedHandler { get; set; }

        public Timer()
        {
            _timer = new System.Timers.Timer();
            // Subscribed once here, so restarting only swaps ElapsedHandler and never adds a
            // second subscription.
            _timer.Elapsed += OnElapsed;
        }

        public virtual void StartTimer(ElapsedEventHandler elapsedEventHandler, double interval, object stateInfo)
        {
            ElapsedHandler = elapsedEventHandler;
            StateInfo = stateInfo;

            // Interval is in milliseconds; AutoReset keeps its default, so ticks repeat until
            // StopTimer.
            _timer.Interval = interval;
            _timer.Start();
        }

        public void StopTimer()
        {
            _timer.Stop();
        }

        public void OnElapsed(object sender, ElapsedEventArgs e)
        {
            // Ticks arriving before StartTimer find no handler and are ignored.
            ElapsedHandler?.Invoke(sender, e);
        }

        public void Dispose()
        {
            if (_timer == null)
            {
                return;
            }
            _timer.Stop();
            // Unsubscribing before disposal stops late ticks from reaching this object.
            _timer.Elapsed -= OnElapsed;
            _timer.Dispose();
        }
    }
}
