/*
 * Repeats silent sign-in on a timer for a fixed number of attempts. Start records the application
 * and sender, clears any earlier result, resets the attempt count and starts the timer. Each tick
 * runs LoginEventHandler, which on success stores the result, stops the timer and closes the
 * sign-in window.
 */
namespace Melmeto.CloudSignatureUpdateAgent
{
    using Auth;
    using UI;
    using System;
    using System.Diagnostics;
    using System.Threading;
    using System.Timers;
    using Time;

    internal class BackgroundSignin : IBackgroundSignin
    {
        private readonly IAuthenticator _authenticator;
        private readonly IUserInterface _ui;
        private readonly ITimer _timer;
        /// <summary>
        /// Tick interval passed to the timer; it must be positive.
        /// </summary>
        private readonly double _interval;
        private readonly int _maxAttempts;
        /// <summary>
        /// Counts down from _maxAttempts on each failed or empty tick.
        /// </summary>
        private int AttemptsRemaining { get; set; }
        private AzureApplication AzureApplication { get; set; }
        public IAuthenticationResult AuthenticationResult { get; private set; }
        internal string Sender { get; set; }

        public BackgroundSignin(IUserInterface ui, IAuthenticator authenticator, ITimer timer, double interval,  int attempts)
        {
            this._authenticator = authenticator ?? throw new ArgumentNullException(nameof(authenticator));
            this._ui = ui ?? throw new ArgumentNullException(nameof(ui));
            this._timer = timer ?? throw new ArgumentNullException(nameof(timer));

            if (attempts <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(attempts));
            }
            this._maxAttempts = attempts;

            if (interval <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(interval));
            }
            this._interval = interval;

            Sender = String.Empty;
        }

        /// <summary>
        /// Restarting discards any earlier result and gives a full set of attempts.
        /// </summary>
        public void Start(AzureApplication azureApplication, string sender)
        {
            this.Sender = sender;
            if (String.IsNullOrEmpty(sender))
            {
                throw new ArgumentNullException(nameof(sender));
            }

            this.AzureApplication = azureApplication ?? throw new ArgumentNullException(nameof(azureApplication));
            AuthenticationResult = null;

            AttemptsRemaining = _maxAttempts;
            _timer.StartTimer(LoginEventHandler, _interval, null);
        }

        public void Stop() => _timer.StopTimer();

        public void LoginEventHandler(Object source, ElapsedEventArgs args)
        {
            try
            {
                Trace.TraceInformation("Silent login attempt for " + Sender + ".");
                // Blocks the tick until the silent attempt finishes. An exception counts as a
                // failed attempt, the same as a null result.
                IAuthenticationResult credentials = _authenticator
                                    .AuthenticateWithoutPromptAsync(
                                        this.AzureApplication,
                                        this.Sender,
                                        CancellationToken.None)
                                    .GetAwaiter().GetResult();
                if (credentials != null)
                {
                    AuthenticationResult = credentials;
                    Stop();
                    _ui.CloseSignInWindow();
                    return;
                }
            }
            catch (Exception e)
            {
                Trace.TraceInformation(String.Format("Silent login failed for {0}. {1}", Sender, e));
            }
            // With 3 attempts, for example, the third failed tick brings the count to 0 and stops
            // the timer; a success stops it earlier.
            if (--AttemptsRemaining <= 0)
            {
                Stop();
            }
        }
    }
}
