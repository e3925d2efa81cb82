/*
 * Starts the agent as one instance per user, keeps it registered to run at sign-in, and runs the
 * signature update, retrying after failures. A second instance signals the running one through a
 * named auto-reset event, then polls a named mutex until the old process has gone and takes the
 * mutex itself. Each pass either runs Cleanup and shuts down when launched with excleanup, or
 * builds the whole service graph in MainAsync and runs the update agent. An Uninstalled result
 * also leads to Cleanup and shutdown. Cleanup uses a lazily built writer and settings editor,
 * separate from the objects built for each run.
 */
namespace Melmeto.CloudSignatureUpdateAgent
{
    using Auth;
    using Download;
    using FileSystem;
    using Installation;
    using Logging;
    using Microsoft.Win32;
    using Office;
    using Registry;
    using Time;
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Net.Http;
    using System.Runtime.Caching;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows;
    using UI;
    using AgentProperties = Properties;
    using IEventLog = Logging.IEventLog;

    sealed partial class App
    {
        private const string Class = nameof(App);

        /// <summary>
        /// Created owned by the constructing thread when the name is new; if another process
        /// already holds it, ownership is not granted and IsAlreadyRunning reports true. Not
        /// readonly because startup replaces it once the previous owner has exited.
        /// </summary>
        private static System.Threading.Mutex SingleInstanceMutex = new Mutex(initiallyOwned: true, name: SingleInstanceMutexName);
        /// <summary>
        /// Auto-reset, so each Set by a newer instance releases one wait in SpawnQuitEventListener
        /// and the event drops back to unsignalled.
        /// </summary>
        private static readonly EventWaitHandle SingleInstanceEventWaitHandle = new EventWaitHandle(initialState: false, mode: EventResetMode.AutoReset, name: SingleInstanceEventName);
        private const string EventLogSource = "Application";
        private const string SingleInstanceMutexName = @"Local\Melmeto.CloudSignatureAgent-single-instance-mutex";
        private const string SingleInstanceEventName = @"Local\Melmeto.CloudSignatureAgent-single-instance-event";
        /// <summary>
        /// Built only on first access; in this class only Cleanup uses these two, so a normal run
        /// never creates them.
        /// </summary>
        private static readonly Lazy<ISignatureWriter> SignatureWriter = new Lazy<ISignatureWriter>(GetSignatureWriter);
        private static readonly Lazy<IOutlookSettingsEditor> OutlookSettingsEditor = new Lazy<IOutlookSettingsEditor>(GetOutlookSettingsEditor);
        /// <summary>
        /// Shared for the whole process by the lazy writer and by every run's image resizer; unlike
        /// the per-run client in MainAsync it is never disposed. Each request is limited to 30
        /// seconds.
        /// </summary>
        private static readonly HttpClient ImageDownloadHttpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        /// <summary>
        /// Wait between a failed run and the next pass in App_OnStartup; it is also formatted into
        /// the failure event text.
        /// </summary>
        private static readonly TimeSpan RetryDelay = TimeSpan.FromMinutes(5);

        /// <summary>
        /// Cancelled by App_OnExit; its token is passed into MainAsync for each run.
        /// </summary>
        private readonly CancellationTokenSource _cts;

        /// <summary>
        /// Initializes a new instance of the <see cref="App"/> class.
        /// </summary>
        public App()
        {
            // Makes WPF format bound values with the user's culture instead of its en-US default;
            // the tag comes from CurrentCulture, for example de-DE.
            var language = System.Globalization.CultureInfo.CurrentCulture.IetfLanguageTag;
            FrameworkElement.LanguageProperty.OverrideMetadata(typeof(FrameworkElement), new FrameworkPropertyMetadata(System.Windows.Markup.XmlLanguage.GetLanguage(language)));

            _cts = new CancellationTokenSource();
        }

        private static bool IsAlreadyRunning
        {
            get
            {
                Trace.WriteLine(new { Class, Property = nameof(IsAlreadyRunning), Method = "get" });
                // A zero timeout only tests the mutex. The test succeeds when this thread already
                // owns it (the first instance, whose constructor granted ownership) and fails
                // while another process holds it, so failure means another instance is running.
                try { return !SingleInstanceMutex.WaitOne(TimeSpan.Zero, exitContext: true); }
                catch (AbandonedMutexException)
                {
                    // An abandoned mutex means the previous owner ended without releasing it; the
                    // wait still acquires it, so this instance counts as the only one.
                    Trace.WriteLine(new { Class, Property = nameof(IsAlreadyRunning), Error = "other process abandoned mutex" });
                }
                return false;
            }
        }

        /// <summary>
        /// Exact match against any command-line element, the executable path included.
        /// </summary>
        private static bool IsStartedWithCleanupArgument => Environment.GetCommandLineArgs().Contains("excleanup");

        private static void Cleanup()
        {
            const string ThisMethod = nameof(Cleanup);
            Trace.WriteLine(new { Class, Method = ThisMethod, Flow = "run" });

            // Blocks until the signatures are cleared, so the restore and reset below run
            // afterwards.
            SignatureWriter.Value.ClearSignaturesAsync(false, CancellationToken.None).GetAwaiter().GetResult();
            if (SignatureWriter.Value.IsBackedUp)
            {
                SignatureWriter.Value.Restore();
            }
            OutlookSettingsEditor.Value.Reset();
            // Removes the Run entry so the agent no longer starts at sign-in.
            EnableRunAtSignon(enable: false);

            // Roaming signatures backup
            var outlookRegistryEditor = new OutlookRegistryEditor(new Registry.Registry());
            // A null backup means nothing was saved, and the live setting is left alone. A saved
            // -1 is written back as null and any other value as is; for example, a backup of 1
            // restores 1. The backup is then set to null, so a repeated cleanup changes nothing
            // here.
            var roamingSignaturesBackup = outlookRegistryEditor.DisableRoamingSignaturesBackup;
            if (roamingSignaturesBackup != null)
            {
                outlookRegistryEditor.DisableRoamingSignatures = roamingSignaturesBackup != -1 ? roamingSignaturesBackup : null;
                outlookRegistryEditor.DisableRoamingSignaturesBackup = null;
            }

            Trace.WriteLine(new { Class, Method = ThisMethod, Flow = "done" });
        }

        /// <summary>
        /// Factory for the lazy settings editor; builds its own registry, Word factory and Outlook
        /// process objects, apart from those in MainAsync.
        /// </summary>
        private static IOutlookSettingsEditor GetOutlookSettingsEditor()
        {
            var factory = new WordApplicationFactory(new Logging.EventLog(EventLogSource));
            var registry = new Registry.Registry();
            var outlookProcess = new OutlookProcess();
            return new OutlookSettingsEditor(new OutlookRegistryEditor(registry), factory, outlookProcess);
        }

        /// <summary>
        /// Factory for the lazy writer, using the shared image client.
        /// </summary>
        private static ISignatureWriter GetSignatureWriter()
        {
            var fileSystem = new FileSystem.FileSystem();
            var registry = new OutlookRegistryEditor(new Registry.Registry());
            var imageResizer = new HtmlImageResizer(ImageDownloadHttpClient);
            return new SignatureWriter(fileSystem, registry, imageResizer);
        }

        /// <summary>
        /// Builds the complete object graph for one run of the agent and returns its completion
        /// status. User data is first moved into the Melmeto folder under LocalApplicationData from
        /// the temp folder and then from the program folder. Both older locations are handled
        /// before the token cache path is taken from the new folder.
        /// </summary>
        private static async Task<SignatureUpdateAgent.CompletionStatuses> MainAsync(CancellationToken cancel)
        {
            var eventLog = new Logging.EventLog(EventLogSource);
            var timeProvider = new TimeProvider();
            var registry = new Registry.Registry();
            var fileSystem = new FileSystem.FileSystem();

            var dataFolderPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Melmeto");

            UserData.MigrateUserData(
                Path.Combine(Path.GetTempPath(), "Melmeto"),
                dataFolderPath);

            // Account for the previous data storage location (in case of an update)
            UserData.MigrateUserData(AppDomain.CurrentDomain.BaseDirectory, dataFolderPath);

            // Everything built in this block lives for one run. A retry from App_OnStartup
            // rebuilds it all, and the client, timer and cache are disposed when RunAsync finishes
            // or throws.
            using (var httpClient = new HttpClient())
            using (var timer = new Time.Timer())
            {
                var outlookRegistryEditor = new OutlookRegistryEditor(registry);
                var openIdConfigurationLoader = new OpenIdConfigurationLoader(httpClient);
                // Passed to the service locator together with the two lookup URLs; it lives only
                // for this run.
                using var cache =
                    new MemoryCache(
                        "GeoLocate",
                        null);

                var serviceLocator =
                    new SignatureServiceLocator(
                        httpClient,
                        AgentProperties.Settings.Default.GeoLocateDataUrl,
                        AgentProperties.Settings.Default.GeoLocateDataUrlGermany,
                        cache);

                var authenticationContextFactory = new AuthenticationContextFactory(new AuthenticationClientFactory(), eventLog);

                // File-backed cache given to the authenticator, kept at the token cache path
                // inside the data folder.
                var cacheFile =
                    new ProtectedFileCache(
                        fileSystem:
                            fileSystem,
                        protectedFilePath:
                            UserData.GetTokenCacheFilePath(dataFolderPath),
                        log:
                            eventLog);

                // Two authorities: the global one here and a German one below.
                var globalAzureApplication =
                    new AzureApplication(
                        Guid.Parse(AgentProperties.Settings.Default.AzureApplicationId),
                        new Uri(AgentProperties.Settings.Default.AzureApplicationRedirectUri),
                        "https://login.microsoftonline.com/common");

                var germanAzureApplication =
                    new AzureApplication(
                        Guid.Parse(AgentProperties.Settings.Default.AzureApplicationIdGermany),
                        new Uri(AgentProperties.Settings.Default.AzureApplicationRedirectUriGermany),
                        "https://login.microsoftonline.de/common");

                // The first argument is the global application; the dictionary maps only "DE" to
                // the German one, matched ignoring case, so "de" also selects it.
                var applicationPicker =
                    new ApplicationPicker(
                        globalAzureApplication,
                        new System.Collections.Generic.Dictionary<string, AzureApplication>(StringComparer.OrdinalIgnoreCase)
                        {
                            { "DE", germanAzureApplication },
                        });

                var authenticator = new AzureActiveDirectoryAuthenticator(
                    authenticationContextFactory,
                    openIdConfigurationLoader,
                    eventLog,
                    cacheFile);

                var serviceClientFactory =
                    new SignatureServiceClientFactory(
                        httpClient,
                        eventLog);

                var wordApplicationFactory =
                    new WordApplicationFactory(eventLog);

                var imageResizer = new HtmlImageResizer(ImageDownloadHttpClient);
                // A separate writer from the lazy one used by Cleanup; it shares this run's
                // registry editor.
                var signatureWriter = new SignatureWriter(fileSystem, outlookRegistryEditor, imageResizer);
                var outlookProcess = new OutlookProcess();
                var userInterface = new UserInterface(outlookProcess, timeProvider);
                var outlookSettings = new OutlookSettingsEditor(outlookRegistryEditor, wordApplicationFactory, outlookProcess);
                var machineInfoProvider = new MachineInfoProvider();
                // Both retry settings come from application settings. The background sign-in delay
                // is converted to milliseconds because BackgroundSignin takes its interval as a
                // plain number.
                var retryStrategy = new SignatureDownloader.SilentAuthRetryStrategy(AgentProperties.Settings.Default.SilentAuthRetryAttempts, AgentProperties.Settings.Default.SilentAuthRetryDelay);
                var backgroundSignin = new BackgroundSignin(userInterface, authenticator, timer, AgentProperties.Settings.Default.LoginDialogSilentAuthDelay.TotalMilliseconds, AgentProperties.Settings.Default.LoginDialogSilentAuthAttempts);

                var signatureDownloader =
                    new SignatureDownloader(
                        eventLog,
                        openIdConfigurationLoader,
                        serviceLocator,
                        applicationPicker,
                        userInterface,
                        authenticator,
                        serviceClientFactory,
                        machineInfoProvider,
                        timeProvider,
                        retryStrategy,
                        backgroundSignin);

                // The updater, downloader, writer, settings editor and user interface share one
                // registry editor, event log and time provider.
                var signatureUpdater = new SignatureUpdater(eventLog, outlookRegistryEditor, signatureDownloader, signatureWriter, outlookSettings, userInterface);
                var installationChecker = new InstallationChecker(registry);
                var agent = new SignatureUpdateAgent(signatureUpdater, eventLog, timeProvider, installationChecker);
                // ConfigureAwait(false) lets the status return on any thread; SafeShutdown later
                // posts back to the dispatcher.
                return await agent.RunAsync(cancel).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Cancels the token given to MainAsync; an OperationCanceledException that reaches
        /// App_OnStartup ends its loop without a retry.
        /// </summary>
        private void App_OnExit(object sender, ExitEventArgs e)
        {
            _cts.Cancel();
        }

        private void AskExistingApplicationInstanceToExit()
        {
            Trace.WriteLine(new { Class, Method = nameof(AskExistingApplicationInstanceToExit), SingleInstanceEventName });
            // Wakes the listener thread of the running instance, which then exits that process.
            SingleInstanceEventWaitHandle.Set();
        }

        /// <summary>
        /// Starts a background thread, which never keeps the process alive, that waits on the named
        /// event for as long as the process runs. Each signal posts Environment.Exit(0) to the
        /// dispatcher and ends this process, so the newer instance can take the mutex.
        /// </summary>
        private static void SpawnQuitEventListener()
        {
            var thread = new Thread(new ThreadStart(() =>
                {
                    while (SingleInstanceEventWaitHandle.WaitOne())
                    {
                        Current.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                var pid = Process.GetCurrentProcess().Id;
                                Trace.WriteLine(new { Class, Text = "terminating", pid, Cause = "other instance requested" });
                                Environment.Exit(0);
                            }));
                    }
                }))
            { IsBackground = true };
            thread.Start();
        }

        /// <summary>Gracefully shutdown this agent instance on the agent's UI thread.</summary>
        private void SafeShutdown(int exitCode = 0)
        {
            // Posted to the dispatcher because the caller may be on a thread-pool thread after
            // ConfigureAwait(false), and Application.Shutdown must run on the thread that owns the
            // application.
            Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    var pid = Process.GetCurrentProcess().Id;
                    Trace.WriteLine(new { Class, Text = "shutting down", exitCode, pid, Cause = "this instance requested" });
                    Shutdown(exitCode);
                }));
        }

        /// <summary>
        /// Scans the per-user Uninstall key for the first subkey whose DisplayName equals the
        /// agent's name exactly and sets its DisplayIcon to Melmeto.ico in the program folder. A
        /// missing icon, key or match ends it quietly, and any exception is only traced, so startup
        /// goes on.
        /// </summary>
        private static void FixAddRemoveProgramsIcon()
        {
            Trace.WriteLine(new { Class, Method = nameof(FixAddRemoveProgramsIcon) });
            try
            {
                var programFolderPath = AppDomain.CurrentDomain.BaseDirectory;
                var iconFilePath = Path.Combine(programFolderPath, "Melmeto.ico");
                var hasIcon = File.Exists(iconFilePath);

                Trace.WriteLine(new
                {
                    Class,
                    Method = nameof(FixAddRemoveProgramsIcon),
                    Flow = "get icon",
                    programFolderPath,
                    FileName = "Melmeto.ico",
                    iconFilePath,
                    hasIcon,
                });

                if (!File.Exists(iconFilePath))
                {
                    Trace.WriteLine(new { Class, Method = nameof(FixAddRemoveProgramsIcon), Text = "abort", Cause = "no icon found", iconFilePath });
                    return;
                }

                const string UninstallRegistryKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";
                using (var uninstallRegSubKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(UninstallRegistryKeyPath))
                {
                    if (uninstallRegSubKey == null)
                    {
                        Trace.WriteLine(new { Class, Method = nameof(FixAddRemoveProgramsIcon), Text = "abort", Cause = "no uninstall key found", Path = UninstallRegistryKeyPath });
                        return;
                    }

                    foreach (var subKeyName in uninstallRegSubKey.GetSubKeyNames())
                    {
                        // Opened writable because DisplayIcon may be set on it; a subkey that
                        // cannot be opened is skipped.
                        using var subKey = uninstallRegSubKey.OpenSubKey(subKeyName, writable: true);
                        if (subKey == null)
                        {
                            Trace.WriteLine(new { Class, Method = nameof(FixAddRemoveProgramsIcon), Text = "skip subkey", Cause = "subkey not found", Name = subKeyName });
                            continue;
                        }

                        var subKeyValue = subKey.GetValue("DisplayName");
                        if (subKeyValue == null)
                        {
                            Trace.WriteLine(new { Class, Method = nameof(FixAddRemoveProgramsIcon), Text = "skip subkey", Cause = "subkey value not found", Name = subKeyName });
                            continue;
                        }

                        var displayName = subKeyValue.ToString();
                        var expectedName = "Melmeto Cloud Signature Update Agent";
                        if (displayName != expectedName)
                        {
                            Trace.WriteLine(new { Class, Method = nameof(FixAddRemoveProgramsIcon), Text = "skip subkey", Cause = "subkey value mismatch", Name = subKeyName, displayName, expectedName });
                            continue;
                        }

                        Trace.WriteLine(new { Class, Method = nameof(FixAddRemoveProgramsIcon), Flow = "updating icon", subKey, iconFilePath });
                        subKey.SetValue("DisplayIcon", iconFilePath);
                        // Only the first matching entry is updated.
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(new { Class, Method = nameof(FixAddRemoveProgramsIcon), Text = "abort", Cause = "fault", ex = ex.ToString() });
            }
        }

        /// <summary>
        /// Adds or removes the per-user Run value that starts the agent at sign-in through its
        /// Start menu .appref-ms shortcut. Without a Run key it does nothing.
        /// </summary>
        private static void EnableRunAtSignon(bool enable = true)
        {
            Trace.WriteLine(new { Class, Method = nameof(EnableRunAtSignon) });

            const string AutorunRegKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
            using (var autorunRegSubKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(AutorunRegKeyPath, writable: true))
            {
                if (autorunRegSubKey == null)
                {
                    Trace.WriteLine(new { Class, Method = nameof(EnableRunAtSignon), Text = "abort", Cause = "no uninstall key found", Path = AutorunRegKeyPath });
                    return;
                }

                var programsFolderPath = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
                var shortcutFileName = @"Melmeto Ltd\Melmeto Cloud Signature Update Agent.appref-ms";
                var shortcutFileInStartMenu = Path.Combine(programsFolderPath, shortcutFileName);

                // Quoted because the path contains spaces.
                var quotedShortcutPath = "\"" + shortcutFileInStartMenu + "\"";
                const string ValueName = "Melmeto Cloud Signature Update Agent";
                Trace.WriteLine(new
                {
                    Class,
                    Method = nameof(EnableRunAtSignon),
                    Text = "setting autorun entry",
                    enable,
                    programsFolderPath,
                    shortcutFileName,
                    quotedShortcutPath,
                    ValueName,
                });

                if (enable)
                {
                    autorunRegSubKey.SetValue(ValueName, quotedShortcutPath);
                }
                else
                {
                    // Not throwing on a missing value lets disabling succeed even when the entry
                    // was never written, as in a repeated cleanup.
                    autorunRegSubKey.DeleteValue(ValueName, throwOnMissingValue: false);
                }
            }
        }

        /// <summary>
        /// Hands over from any running instance first, then loops, rebuilding and rerunning the
        /// agent after each failure.
        /// </summary>
        private async void App_OnStartup(object sender, StartupEventArgs e)
        {
            var pid = Process.GetCurrentProcess().Id;
            var thisAssembly = typeof(App).Assembly;
            Trace.WriteLine(new { Pid = pid, Class, Method = nameof(App_OnStartup), Flow = "starting", Location = thisAssembly.Location, FullName = thisAssembly.FullName });

            // Another process holds the mutex: ask it to quit, then poll once a second until the
            // mutex is free.
            if (IsAlreadyRunning)
            {
                Trace.WriteLine(new { Pid = pid, Class, Method = nameof(App_OnStartup), Flow = "single-instance", Text = "already running", SingleInstanceMutexName });
                AskExistingApplicationInstanceToExit();
                while (IsAlreadyRunning)
                {
                    Trace.WriteLine(new { Pid = pid, Class, Method = nameof(App_OnStartup), Flow = "single-instance", Text = "waiting for other instance to exit..." });
                    // No ConfigureAwait here, so each poll resumes on the dispatcher thread that
                    // tested the mutex.
                    await Task.Delay(1000);
                }
                Trace.WriteLine(new { Pid = pid, Class, Method = nameof(App_OnStartup), Flow = "single-instance", Text = "creating the mutex with us as owner" });
                // Replaces the mutex object with a new one created owned, now that the old owner
                // is gone.
                SingleInstanceMutex.Dispose();
                SingleInstanceMutex = new Mutex(initiallyOwned: true, name: SingleInstanceMutexName);
            }

            Trace.WriteLine(new { Pid = pid, Class, Method = nameof(App_OnStartup), Text = "spawn quit event listener" });
            // Started after the handover, so a later instance can ask this one to quit in turn.
            SpawnQuitEventListener();

            Trace.WriteLine(new { Pid = pid, Class, Method = nameof(App_OnStartup), Text = "init complete" });

            while (true)
            {
                try
                {
                    // Checked on every pass; with excleanup only Cleanup and shutdown run.
                    if (IsStartedWithCleanupArgument)
                    {
                        Trace.WriteLine(new { Pid = pid, Class, Method = nameof(App_OnStartup), Text = "cleaning up" });
                        Cleanup();
                        SafeShutdown(0);
                        break;
                    }

                    // Both run on every pass, so the icon and the autorun entry are written again
                    // before each retry.
                    FixAddRemoveProgramsIcon();
                    EnableRunAtSignon(enable: true);

                    var result = await MainAsync(_cts.Token).ConfigureAwait(false);
                    // Only Uninstalled leads to cleanup and shutdown; any other status just leaves
                    // the loop.
                    if (result == SignatureUpdateAgent.CompletionStatuses.Uninstalled)
                    {
                        Cleanup();
                        SafeShutdown(0);
                    }
                    break;
                }
                catch (OperationCanceledException)
                {
                    // Cancellation ends startup without a retry or a log entry.
                    return;
                }
                catch (Exception ex)
                {
                    // Any other failure is logged with the retry delay. After five minutes the
                    // loop runs again and MainAsync rebuilds everything.
                    new Logging.EventLog(EventLogSource).WriteEntry(EventId.AgentFailure, LogLevel.Error, ex, string.Format(AgentProperties.Resources.AgentFailure, RetryDelay));
                    await Task.Delay(RetryDelay).ConfigureAwait(false);
                }
                finally
                {
                    // Traced after every pass, including those that will retry.
                    Trace.WriteLine(new { Pid = pid, Class, Method = nameof(App_OnStartup), Text = "done" });
                }
            }
        }
    }
}
