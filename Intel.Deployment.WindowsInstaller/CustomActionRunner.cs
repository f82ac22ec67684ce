/*
 * Wraps a Windows Installer custom action body so that each run is bracketed by marker lines in
 * the session log, and so that exceptions thrown by the worker become an ActionResult instead of
 * escaping to the installer. A runner is first initialized with a session. That step sets up the
 * static Log with a prefix taken from the argument or guessed from the calling method, and stores
 * the session and a static execution context. Run hands one of four worker shapes to the matching
 * private DoRunCustomAction, which logs, calls the worker and maps cancellation to UserExit and
 * other exceptions to Failure. An optional cleanup worker runs only on those two paths. The static
 * RunCustomAction helpers build and initialize a runner and call Run in one step.
 */
using Microsoft.Deployment.WindowsInstaller;
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace Intel.Deployment.WindowsInstaller
{
    public class CustomActionRunner
    {
        /// <summary>
        /// Wraps the log prefix in markers; for example the prefix InstallDrivers becomes " **
        /// InstallDrivers ** ".
        /// </summary>
        private const string LogPrefixFormat       = " ** {0} ** ";
        private const string DefaultLogPrefixName  = "Custom Action";
        /// <summary>
        /// Fixed marker lines written around each worker and cleanup call, so the start and outcome
        /// of every run can be picked out of the installer log.
        /// </summary>
        private const string ActionBegin           = @"----------> Action Begin";
        private const string ActionComplete        = @"----------> Action Complete";
        private const string ActionFail            = @"----------> Action Fail";
        private const string ActionCancelled       = @"----------> Action Cancelled";
        private const string ActionResultFormat    = @"----------> Action Result: {0}";
        private const string CleanupActionBegin    = @"----------> Cleanup Action Begin";
        private const string CleanupActionComplete = @"----------> Cleanup Action Complete";
        private const string CleanupActionFail     = @"----------> Cleanup Action Fail";

        /// <summary>
        /// Leaves the runner uninitialized, with no session, log prefix or execution context set;
        /// it satisfies the new() constraint of RunCustomAction&lt;TCA&gt;, which calls Initialize
        /// itself, and any other caller must do the same before Run.
        /// </summary>
        public CustomActionRunner() { }
        public CustomActionRunner(Session session)
        {
            Initialize(session);
        }
        /// <summary>
        /// A null logPrefix makes InitializeLog take the name from the call stack instead.
        /// </summary>
        public CustomActionRunner(Session session, string logPrefix)
        {
            Initialize(session, logPrefix);
        }

        /// <summary>
        /// Set by Initialize and handed to Session-taking workers; it stays null on a runner that
        /// was never initialized, so such workers then receive null.
        /// </summary>
        protected Session Session { get; set; }
        /// <summary>
        /// Static, so every runner shares it and it holds the context read by the most recent
        /// successful Initialize.
        /// </summary>
        protected internal static ExecutionContext ExecutionContext { get; private set; }
        /// <summary>
        /// Both derived properties recompute their value from ExecutionContext through
        /// CustomActionProperties on every read rather than storing it.
        /// </summary>
        protected internal static ExecutionContext ExecutionSequence { get { return CustomActionProperties.GetSequence(ExecutionContext); } }
        protected internal static ExecutionContext ExecutionAction   { get { return CustomActionProperties.GetAction(ExecutionContext); } }

        /// <summary>
        /// The log is set up first so that any later failure in this method can still be written
        /// out; then the session is stored and the execution context is read. Exceptions from these
        /// steps are caught and logged after re-initializing the log with the default name. If
        /// GetExecutionContext fails, Session is already set but ExecutionContext keeps its earlier
        /// value.
        /// </summary>
        protected void Initialize(Session session, string logPrefix = null)
        {
            try
            {
                InitializeLog(session, logPrefix);

                Session = session;
                ExecutionContext = CustomActionProperties.GetExecutionContext(session);

                Log.WriteLine("Execution sequence: " + ExecutionSequence.ToString());
            }
            catch (Exception ex)
            {
                // The fallback prefix is the bare default name, without the LogPrefixFormat
                // markers.
                Log.Initialize(session.Log, DefaultLogPrefixName);
                Log.WriteLine("An error occurred while initializing custom action runner.");
                Log.WriteException(ex);
            }
        }

        /// <summary>
        /// Only a null prefix triggers the stack guess, so an explicit empty or blank argument goes
        /// straight to the default name. A value that _String.IsBlank accepts, whether passed in or
        /// guessed, becomes " ** Custom Action ** "; anything else is wrapped in LogPrefixFormat.
        /// </summary>
        protected void InitializeLog(Session session, string logPrefix)
        {
            try
            {
                if (logPrefix == null)
                {
                    logPrefix = StackTrace_GuessCustomActionName();
                }
                if (_String.IsBlank(logPrefix))
                {
                    logPrefix = String.Format(LogPrefixFormat, DefaultLogPrefixName);
                }
                else
                {
                    logPrefix = String.Format(LogPrefixFormat, logPrefix);
                }

                Log.Initialize(session.Log, logPrefix);
            }
            catch (Exception ex)
            {
                // Any failure, including one inside the stack guess, still leaves a usable log
                // with the bare default name before the exception is written.
                Log.Initialize(session.Log, DefaultLogPrefixName);
                Log.WriteLine("An error occurred while initializing the log.");
                Log.WriteException(ex);
            }
        }

        /// <summary>
        /// Each Run overload only forwards to the DoRunCustomAction overload with the same delegate
        /// shape; the compiler picks the private implementation from the delegate type.
        /// </summary>
        public ActionResult Run(Action customActionWorker)
        {
            return DoRunCustomAction(this, customActionWorker);
        }
        public ActionResult Run(Action<Session> customActionWorker)
        {
            return DoRunCustomAction(this, customActionWorker);
        }

        public ActionResult Run(Action customActionWorker, Action cleanupActionWorker)
        {
            return DoRunCustomAction(this, customActionWorker, cleanupActionWorker);
        }
        public ActionResult Run(Action<Session> customActionWorker, Action cleanupActionWorker)
        {
            return DoRunCustomAction(this, customActionWorker, cleanupActionWorker);
        }

        public ActionResult Run(Func<ActionResult> customActionWorker)
        {
            return DoRunCustomAction(this, customActionWorker);
        }
        public ActionResult Run(Func<Session, ActionResult> customActionWorker)
        {
            return DoRunCustomAction(this, customActionWorker);
        }

        public ActionResult Run(Func<ActionResult> customActionWorker, Action cleanupActionWorker)
        {
            return DoRunCustomAction(this, customActionWorker, cleanupActionWorker);
        }
        public ActionResult Run(Func<Session, ActionResult> customActionWorker, Action cleanupActionWorker)
        {
            return DoRunCustomAction(this, customActionWorker, cleanupActionWorker);
        }

        /// <summary>
        /// Each static helper builds a runner whose constructor initializes the log and session,
        /// then runs the worker. A null logPrefix names the log after the method that called the
        /// helper, because the stack guess skips every runner frame.
        /// </summary>
        public static ActionResult RunCustomAction(Session session, string logPrefix, Action customActionWorker)
        {
            var runner = new CustomActionRunner(session, logPrefix);
            return runner.Run(customActionWorker);
        }
        public static ActionResult RunCustomAction(Session session, string logPrefix, Action<Session> customActionWorker)
        {
            var runner = new CustomActionRunner(session, logPrefix);
            return runner.Run(customActionWorker);
        }

        public static ActionResult RunCustomAction(Session session, string logPrefix, Action customActionWorker, Action cleanupActionWorker)
        {
            var runner = new CustomActionRunner(session, logPrefix);
            return runner.Run(customActionWorker, cleanupActionWorker);
        }
        public static ActionResult RunCustomAction(Session session, string logPrefix, Action<Session> customActionWorker, Action cleanupActionWorker)
        {
            var runner = new CustomActionRunner(session, logPrefix);
            return runner.Run(customActionWorker, cleanupActionWorker);
        }

        public static ActionResult RunCustomAction(Session session, string logPrefix, Func<ActionResult> customActionWorker)
        {
            var runner = new CustomActionRunner(session, logPrefix);
            return runner.Run(customActionWorker);
        }
        public static ActionResult RunCustomAction(Session session, string logPrefix, Func<Session, ActionResult> customActionWorker)
        {
            var runner = new CustomActionRunner(session, logPrefix);
            return runner.Run(customActionWorker);
        }

        public static ActionResult RunCustomAction(Session session, string logPrefix, Func<ActionResult> customActionWorker, Action cleanupActionWorker)
        {
            var runner = new CustomActionRunner(session, logPrefix);
            return runner.Run(customActionWorker, cleanupActionWorker);
        }
        public static ActionResult RunCustomAction(Session session, string logPrefix, Func<Session, ActionResult> customActionWorker, Action cleanupActionWorker)
        {
            var runner = new CustomActionRunner(session, logPrefix);
            return runner.Run(customActionWorker, cleanupActionWorker);
        }

        /// <summary>
        /// Generic variants create the derived runner through its parameterless constructor and
        /// initialize it. They then pass it to the selector, so the selector can return delegates
        /// bound to that runner's instance members. The selectors run before Run and outside its
        /// try block, so an exception thrown by a selector reaches the caller instead of becoming
        /// ActionResult.Failure.
        /// </summary>
        public static ActionResult RunCustomAction<TCA>(Session session, string logPrefix, Func<TCA, Action> customActionWorkerSelector) where TCA : CustomActionRunner, new()
        {
            var runner = new TCA();
            runner.Initialize(session, logPrefix);

            Action customActionWrapper = customActionWorkerSelector(runner);
            return runner.Run(customActionWrapper);
        }
        public static ActionResult RunCustomAction<TCA>(Session session, string logPrefix, Func<TCA, Action> customActionWorkerSelector, Func<TCA, Action> cleanupActionWorkerSelector) where TCA : CustomActionRunner, new()
        {
            var runner = new TCA();
            runner.Initialize(session, logPrefix);

            Action customActionWrapper = customActionWorkerSelector(runner);
            // The cleanup selector is called up front, although the delegate it returns only runs
            // if the main worker throws.
            Action cleanupActionWrapper = cleanupActionWorkerSelector(runner);
            return runner.Run(customActionWrapper, cleanupActionWrapper);
        }
        public static ActionResult RunCustomAction<TCA>(Session session, string logPrefix, Func<TCA, Func<ActionResult>> customActionWorkerSelector) where TCA : CustomActionRunner, new()
        {
            var runner = new TCA();
            runner.Initialize(session, logPrefix);

            Func<ActionResult> customActionWrapper = customActionWorkerSelector(runner);
            return runner.Run(customActionWrapper);
        }
        public static ActionResult RunCustomAction<TCA>(Session session, string logPrefix, Func<TCA, Func<ActionResult>> customActionWorkerSelector, Func<TCA, Action> cleanupActionWorkerSelector) where TCA : CustomActionRunner, new()
        {
            var runner = new TCA();
            runner.Initialize(session, logPrefix);

            Func<ActionResult> customActionWrapper = customActionWorkerSelector(runner);
            Action cleanupActionWrapper = cleanupActionWorkerSelector(runner);
            return runner.Run(customActionWrapper, cleanupActionWrapper);
        }

        /// <summary>
        /// Action workers report no result, so finishing without an exception counts as Success.
        /// InstallCanceledException must be caught before Exception, because C# rejects a specific
        /// catch placed after a general one. Cancellation maps to UserExit and anything else to
        /// Failure, with the exception logged before the marker.
        /// </summary>
        private static ActionResult DoRunCustomAction(CustomActionRunner runner, Action customActionWorker)
        {
            try
            {
                Log.WriteLine(ActionBegin);
                customActionWorker();
                Log.WriteLine(ActionComplete);
                return ActionResult.Success;
            }
            catch (InstallCanceledException icEx)
            {
                Log.WriteException(icEx);
                Log.WriteLine(ActionCancelled);
                return ActionResult.UserExit;
            }
            catch (Exception ex)
            {
                Log.WriteException(ex);
                Log.WriteLine(ActionFail);
                return ActionResult.Failure;
            }
        }
        /// <summary>
        /// Same flow as the overload above, with the runner's stored Session passed to the worker.
        /// </summary>
        private static ActionResult DoRunCustomAction(CustomActionRunner runner, Action<Session> customActionWorker)
        {
            try
            {
                Log.WriteLine(ActionBegin);
                customActionWorker(runner.Session);
                Log.WriteLine(ActionComplete);
                return ActionResult.Success;
            }
            catch (InstallCanceledException icEx)
            {
                Log.WriteException(icEx);
                Log.WriteLine(ActionCancelled);
                return ActionResult.UserExit;
            }
            catch (Exception ex)
            {
                Log.WriteException(ex);
                Log.WriteLine(ActionFail);
                return ActionResult.Failure;
            }
        }

        /// <summary>
        /// Cleanup runs only when the worker throws, after the cancel or fail marker is logged; a
        /// successful run skips it. The returned result stays UserExit or Failure whatever the
        /// cleanup does, since DoRunCleanupAction swallows its own exceptions.
        /// </summary>
        private static ActionResult DoRunCustomAction(CustomActionRunner runner, Action customActionWorker, Action cleanupActionWorker)
        {
            try
            {
                Log.WriteLine(ActionBegin);
                customActionWorker();
                Log.WriteLine(ActionComplete);
                return ActionResult.Success;
            }
            catch (InstallCanceledException icEx)
            {
                Log.WriteException(icEx);
                Log.WriteLine(ActionCancelled);
                DoRunCleanupAction(cleanupActionWorker);
                return ActionResult.UserExit;
            }
            catch (Exception ex)
            {
                Log.WriteException(ex);
                Log.WriteLine(ActionFail);
                DoRunCleanupAction(cleanupActionWorker);
                return ActionResult.Failure;
            }
        }
        private static ActionResult DoRunCustomAction(CustomActionRunner runner, Action<Session> customActionWorker, Action cleanupActionWorker)
        {
            try
            {
                Log.WriteLine(ActionBegin);
                customActionWorker(runner.Session);
                Log.WriteLine(ActionComplete);
                return ActionResult.Success;
            }
            catch (InstallCanceledException icEx)
            {
                Log.WriteException(icEx);
                Log.WriteLine(ActionCancelled);
                DoRunCleanupAction(cleanupActionWorker);
                return ActionResult.UserExit;
            }
            catch (Exception ex)
            {
                Log.WriteException(ex);
                Log.WriteLine(ActionFail);
                DoRunCleanupAction(cleanupActionWorker);
                return ActionResult.Failure;
            }
        }

        /// <summary>
        /// Func workers choose their own result, which is returned unchanged after the complete
        /// marker, so a worker that returns Failure or UserExit without throwing still logs the
        /// Action Complete line.
        /// </summary>
        private static ActionResult DoRunCustomAction(CustomActionRunner runner, Func<ActionResult> customActionWorker)
        {
            try
            {
                Log.WriteLine(ActionBegin);
                var result = customActionWorker();
                Log.WriteLine(ActionComplete);
                return result;
            }
            catch (InstallCanceledException cEx)
            {
                Log.WriteException(cEx);
                Log.WriteLine(ActionCancelled);
                return ActionResult.UserExit;
            }
            catch (Exception ex)
            {
                Log.WriteException(ex);
                Log.WriteLine(ActionFail);
                return ActionResult.Failure;
            }
        }
        private static ActionResult DoRunCustomAction(CustomActionRunner runner, Func<Session, ActionResult> customActionWorker)
        {
            try
            {
                Log.WriteLine(ActionBegin);
                var result = customActionWorker(runner.Session);
                Log.WriteLine(ActionComplete);
                return result;
            }
            catch (InstallCanceledException cEx)
            {
                Log.WriteException(cEx);
                Log.WriteLine(ActionCancelled);
                return ActionResult.UserExit;
            }
            catch (Exception ex)
            {
                Log.WriteException(ex);
                Log.WriteLine(ActionFail);
                return ActionResult.Failure;
            }
        }

        /// <summary>
        /// Cleanup is tied to exceptions, not to the returned value: a worker that returns
        /// ActionResult.Failure normally does not trigger it.
        /// </summary>
        private static ActionResult DoRunCustomAction(CustomActionRunner runner, Func<ActionResult> customActionWorker, Action cleanupActionWorker)
        {
            try
            {
                Log.WriteLine(ActionBegin);
                var result = customActionWorker();
                Log.WriteLine(ActionComplete);
                return result;
            }
            catch (InstallCanceledException cEx)
            {
                Log.WriteException(cEx);
                Log.WriteLine(ActionCancelled);
                DoRunCleanupAction(cleanupActionWorker);
                return ActionResult.UserExit;
            }
            catch (Exception ex)
            {
                Log.WriteException(ex);
                Log.WriteLine(ActionFail);
                DoRunCleanupAction(cleanupActionWorker);
                return ActionResult.Failure;
            }
        }
        private static ActionResult DoRunCustomAction(CustomActionRunner runner, Func<Session, ActionResult> customActionWorker, Action cleanupActionWorker)
        {
            try
            {
                Log.WriteLine(ActionBegin);
                var result = customActionWorker(runner.Session);
                Log.WriteLine(ActionComplete);
                return result;
            }
            catch (InstallCanceledException cEx)
            {
                Log.WriteException(cEx);
                Log.WriteLine(ActionCancelled);
                DoRunCleanupAction(cleanupActionWorker);
                return ActionResult.UserExit;
            }
            catch (Exception ex)
            {
                Log.WriteException(ex);
                Log.WriteLine(ActionFail);
                DoRunCleanupAction(cleanupActionWorker);
                return ActionResult.Failure;
            }
        }

        /// <summary>
        /// Exceptions from the cleanup worker are logged and discarded, so they cannot replace the
        /// result the caller is about to return. A null cleanup delegate throws
        /// NullReferenceException when invoked, which lands in this catch and is logged as a
        /// cleanup failure.
        /// </summary>
        private static void DoRunCleanupAction(Action cleanupActionWorker)
        {
            try
            {
                Log.WriteLine(CleanupActionBegin);
                cleanupActionWorker();
                Log.WriteLine(CleanupActionComplete);
            }
            catch (Exception ex)
            {
                Log.WriteException(ex);
                Log.WriteLine(CleanupActionFail);
            }
        }

        /// <summary>
        /// Returns the custom action attribute name of the first stack frame outside the runner if
        /// it has one, otherwise that frame's method name; null on error.
        /// </summary>
        protected static string StackTrace_GuessCustomActionName()
        {
            try
            {
                var trace = new StackTrace();
                var frames = trace.GetFrames();
                // The loop returns on its first frame outside the runner, so later frames are
                // never examined.
                foreach (var frame in frames)
                {
                    var m = frame.GetMethod();
                    // Skips frames declared by CustomActionRunner or any subclass, so
                    // constructors, Initialize and a derived runner's own methods never become the
                    // prefix; the first remaining frame is normally the method that called into
                    // the runner.
                    if (typeof(CustomActionRunner).IsAssignableFrom(m.DeclaringType)) continue;
                    // The lookup includes inherited attributes and passes over entries whose Name
                    // is null or whitespace, so an unnamed CustomAction attribute falls back to
                    // the method name.
                    var attr = (m.GetCustomAttributes(typeof(CustomActionAttribute), inherit: true) as CustomActionAttribute[]).FirstOrDefault(a => !_String.IsNullOrWhiteSpace(a.Name));
                    if (attr != null)
                    {
                        return attr.Name;
                    }
                    return m.Name;
                }
            }
            catch (Exception ex) { Log.WriteException(ex); }
            // Reached when building or reading the trace throws, or when every frame belongs to a
            // runner type.
            return null;
        }
    }
}
