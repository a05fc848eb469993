/*
 * Runs a stack of mApps for a viewer host, turning host lifecycle calls and local publishes (add
 * plugin, back button, browser URL, settings) into push, pop, pause, resume and shutdown tasks.
 * Those tasks are queued on one static TaskWorker and dispatched by TaskQueueProcessor, which
 * changes mAppStack. The visible switch, title, back label and orientation are applied on the main
 * thread through the host delegate. The home mApp is created by reflection and told of every pop
 * and status change. OnCreate must run first, because it sets cm and homeMApp, which the handlers
 * use.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using Keysight.MobileX.AppLibrary;
using Keysight.CommunicationsFabric.Protocol;

namespace Keysight.MobileX.Viewer
{
    public class GenMViewerHelper : IAppControl, IDisposable
    {
        /// <summary>
        /// Host-side callbacks: the helper pushes title, orientation and back-label updates to the
        /// host, asks it to show an mApp, and asks it to approve plugin pushes and back-button
        /// pops.
        /// </summary>
        public interface IGenMViewerDelegate
        {
            void MAppSetTitle(string title);
            void MAppSetOrientation(string orientation);
            void MAppSetBackLabel(string backButtonLabel);
            /// <summary>
            /// In the shown code this is read only to log the layout size around each switch.
            /// </summary>
            RectangleF LayoutSize { get; }

            /// <summary>
            /// popApps receives the pop-to level of the switch, which is Int32.MaxValue for a push
            /// without a popTo entry; pushAppToShow is true for a push and false for a pop.
            /// </summary>
            void MAppShowApp(int popApps, KfMApp appToShow, bool pushAppToShow);
            bool MAppPushApprover(ArgMap destination);
            bool MAppPopApprover();
        }

        protected internal ICommunicationManager cm;
        protected internal String startupUrl;

        public IHomeMApp homeMApp;
        /// <summary>
        /// Set whenever a task is queued and cleared after a task only once the worker is empty;
        /// while set, OnBackPressed ignores the press.
        /// </summary>
        private bool mAppTaskBusy;
        /// <summary>
        /// Records whether the Pause task has paused the top mApp. It stops a double pause or
        /// resume, and it keeps SwitchMApp from resuming a new mApp while the viewer is paused.
        /// </summary>
        protected internal bool mAppPaused;
        /// <summary>
        /// Makes sure the home mApp's own info is pushed only once between OnCreate and OnDestroy,
        /// even if OnStart is called again.
        /// </summary>
        private bool _hasStartedHomeMApp;

        /// <summary>
        /// One queued unit of work: popToLevel is used by Pop, and mAppInfoMap is used by Push.
        /// </summary>
        internal class MAppTask
        {
            public MAppTaskEnum taskType;
            public int popToLevel;
            public ArgMap mAppInfoMap;

            public MAppTask(MAppTaskEnum taskType, int popToLevel)
            {
                this.taskType = taskType;
                this.popToLevel = popToLevel;
            }

            public MAppTask(MAppTaskEnum taskType, ArgMap mAppInfoMap)
            {
                this.mAppInfoMap = mAppInfoMap;
                this.taskType = taskType;
                // A null map is allowed for tasks that need none. A missing name is filled from
                // the service name of the path, as PushMApp also does.
                if (mAppInfoMap != null && !mAppInfoMap.ContainsKey("name"))
                {
                    Destination d = new Destination(mAppInfoMap.GetString("path"));
                    mAppInfoMap["name"] = d.ServiceName;
                }
            }
        }

        /// <summary>
        /// Static, so every helper instance queues its tasks on this same worker, including the
        /// Shutdown queued by OnDestroy.
        /// </summary>
        private static readonly TaskWorker _worker = new TaskWorker("GenMViewerHelper");

        private Logger log = LogManager.GetLogger("GenMViewerHelper");
        /// <summary>
        /// While true, PopMApp, PauseMapp and ResumeMapp return without queuing anything.
        /// </summary>
        protected internal bool finishing;
        /// <summary>
        /// Host pause state, set by OnPause and cleared by OnResume. It blocks HomeMAppResume.
        /// </summary>
        protected internal bool paused;
        private bool isCreated;
        /// <summary>
        /// The top of the stack is the visible mApp. The stack count is the level that popTo values
        /// refer to, so level 1 keeps only the bottom entry.
        /// </summary>
        protected internal ConcurrentStack<KfMApp> mAppStack = new ConcurrentStack<KfMApp>();
        protected internal IList<ArgMap> mAppStatusList = new List<ArgMap>();

        /// <summary>
        /// Base for the 30-second window in SetTitle during which the startup time can replace the
        /// title.
        /// </summary>
        private long createTime = CommunicationUtilities.GetRelativeTimeMilliseconds();
        /// <summary>
        /// The two timestamps start at 0, so the first publish of each kind is never throttled.
        /// </summary>
        private long lastMAppStartByPubTime = 0;
        private long lastBrowserUrlPubTime = 0;
        /// <summary>
        /// Counts developer-mode toggle requests. It reaches 10 on the tenth request and is reset
        /// to 0 when enabling or disabling.
        /// </summary>
        private int DeveloperModeCount { get; set; }

        /// <summary>
        /// Each value selects one branch of TaskQueueProcessor.
        /// </summary>
        public enum MAppTaskEnum
        {
            Push,
            Pop,
            Pause,
            Resume,
            Shutdown,
            UpdateFromSystemAttributes
        }

        /// <summary>
        /// Only stores the delegate. All setup happens in OnCreate.
        /// </summary>
        public GenMViewerHelper(IGenMViewerDelegate del)
        {
            mDelegate = del;
        }

        /// <summary>
        /// The top of mAppStack, or null when the stack is empty.
        /// </summary>
        public KfMApp CurrentApp
        {
            get
            {
                KfMApp currentApp;
                if (mAppStack.TryPeek(out currentApp))
                    return currentApp;

                return null;
            }
        }

        private IGenMViewerDelegate mDelegate;
        /// <summary>
        /// Set once by SetSplashScreenFinished and needed before HomeMAppResume will resume the
        /// home mApp.
        /// </summary>
        private bool splashScreenFinished;

        public virtual void SetSplashScreenFinished()
        {
            splashScreenFinished = true;
        }

        /// <summary>
        /// A second call is ignored until OnDestroy clears isCreated. The stack and status list are
        /// cleared so a recreate starts empty. Handlers are subscribed before the home mApp exists,
        /// and the home mApp gets this helper under "IMAppInit_appControl".
        /// </summary>
        public virtual void OnCreate()
        {
            OS.Instance.LogEvent("onCreate");
            if (isCreated)
            {
                OS.Instance.LogEvent("OnCreateDuplicateCall");
                return;
            }

            OS.Instance.ApplicationName = Platform.Instance.SystemProperties.GetString("appName", "unknown");

            cm = CommunicationManager.Instance;
            ConsoleLogger.SetPrintLevel(ConsoleLogger.Warn);
            // Developer mode is read from the stored settings group. Its sub-map is then added as
            // a local publication, so that publication reflects the stored state from the start.
            ArgMap settings = OS.Instance.GetSettings(SETTINGS_GROUP_NAME) ?? new ArgMap();
            OS.Instance.IsDeveloperMode = settings.GetBool(SETTINGS_ENABLE_PARM);
            DatumHandler.AddLocalPubToCache(SETTINGS_DEVELOPER_MODE_PARM, settings.GetArgMap(SETTINGS_DEVELOPER_MODE_PARM) ?? new ArgMap());

            MThreadPool.AddLog = OS.Instance.TimeLog; //connect threadpool to timelog

            finishing = false;
            isCreated = true;
            mAppStack.Clear();
            mAppStatusList.Clear();

            cm.AddLocalSubscriber(ADD_PLUGIN, addSubHandler);
            cm.AddLocalSubscriber(BACK_BUTTON, backButtonHandler);
            cm.AddLocalSubscriber(STARTBROWSER, startBrowserSubHandler);
            cm.AddLocalSubscriber(SETTINGS_GROUP_NAME, systemSettingsHandler);
            cm.AddLocalSubscriber(SETTINGS_DEVELOPER_MODE_PARM, DeveloperModeHandler);

            OS.Instance.TimeLog.Stamp("Creating Home");
            // If loading fails, GetHomeMAppInstance throws and the exception leaves OnCreate here.
            homeMApp = GetHomeMAppInstance();

            OS.Instance.TimeLog.Stamp("Initing Home");
            ArgMap appControlMap = new ArgMap();
            appControlMap["IMAppInit_appControl"] = this;
            homeMApp.MAppInit(appControlMap);

            OS.Instance.TimeLog.Stamp("Home ready");
        }

        #region Constants and Fields

        private const String ADD_PLUGIN = "AddPlugin";
        private const String BACK_BUTTON = "_System_BackButton";
        private const String STARTBROWSER = "MAppShowBrowserURL";
        private const String SETTINGS_GROUP_NAME = "_System_Settings";

        #endregion

        /// <summary>
        /// Reads the class name from AppConfig, with a default. With an assembly name it resolves
        /// the assembly-qualified name; without one it takes the first loaded assembly that defines
        /// the class. Any failure, including a type that is not found (Activator gets null), is
        /// logged and rethrown as a plain Exception that names the class, and the inner exception
        /// is not attached.
        /// </summary>
        public virtual IHomeMApp GetHomeMAppInstance()
        {
            IHomeMApp homeMAppInstance = null;
            // New MAPP
            String className = Platform.Instance.AppConfig.GetString("homeMAppClassName",
                                               "Keysight.MobileX.Viewer.GenHomeMApp");
            String assemblyName = Platform.Instance.AppConfig.GetString("homeMAppClassAssembly");

            try
            {
                string intro = " from assembly " + assemblyName;
                log.Info("Loading " + className + " class" + intro);
                Type t = null;
                if (assemblyName != null)
                    t = Type.GetType(Assembly.CreateQualifiedName(assemblyName, className));
                else
                    t = (from a in AppDomain.CurrentDomain.GetAssemblies() select a.GetType(className)).FirstOrDefault((type) => type != null);

                homeMAppInstance = (IHomeMApp)Activator.CreateInstance(t);

            }
            catch (Exception ex)
            {
                log.Info("Unable to load home mApp: " + className, ex);
                throw new Exception("Unable to load home mApp: " + className);
            }
            return homeMAppInstance;
        }

        /// <summary>
        /// Handles the settings publish: the map at "value|value" is folded into the stored
        /// settings group, and the group is saved. A payload without that map is ignored.
        /// </summary>
        public virtual void systemSettingsHandler(String destination, ArgMap payload)
        {
            ArgMap valueMap = payload.GetArgMap("value|value");
            if (valueMap == null)
                return;

            ArgMap settings = OS.Instance.GetSettings(SETTINGS_GROUP_NAME);
            if (settings == null)
                settings = new ArgMap();
            settings.Add(valueMap);
            OS.Instance.PutSettings(SETTINGS_GROUP_NAME, settings);
        }

        const string SETTINGS_ENABLE_PARM = SETTINGS_DEVELOPER_MODE_PARM + "|enable";
        const string SETTINGS_DEVELOPER_MODE_PARM = "_System_DeveloperMode";
        /// <summary>
        /// Handles two kinds of publish. With enableIncrement, each call counts a tap: when the
        /// mode is off, taps 1 to 9 do nothing and the tenth (count 10 &gt; 9) turns it on and
        /// resets the count. When it is on, the next tap makes the count 1 and turns it off.
        /// Without enableIncrement, the published map is merged into the stored developer-mode
        /// settings, and neither the mode nor the count changes.
        /// </summary>
        public virtual void DeveloperModeHandler(String destination, ArgMap payload)
        {
            ArgMap valueMap = payload.GetArgMap("value|value");
            if (valueMap == null)
                return;

            bool oldIsDeveloperMode = OS.Instance.IsDeveloperMode;

            if (valueMap.GetBool("enableIncrement"))
            {
                DeveloperModeCount++;
                // The count is 1 only on the first tap after enabling or after a restart, since
                // enabling resets the count. A single tap therefore turns the mode off.
                if (OS.Instance.IsDeveloperMode && DeveloperModeCount == 1)
                {
                    DeveloperModeCount = 0;
                    OS.Instance.IsDeveloperMode = false;
                }
                else
                if (DeveloperModeCount > 9)
                {
                    OS.Instance.IsDeveloperMode = true;
                    DeveloperModeCount = 0;
                }

                // Only a real change is saved and republished to the same topic, so other
                // subscribers see the new enable value.
                if (oldIsDeveloperMode != OS.Instance.IsDeveloperMode)
                {
                    ArgMap settings = OS.Instance.GetSettings(SETTINGS_GROUP_NAME) ?? new ArgMap();
                    ArgMap dm = settings.GetArgMap(SETTINGS_DEVELOPER_MODE_PARM) ?? new ArgMap();
                    dm["enable"] = OS.Instance.IsDeveloperMode;
                    settings[SETTINGS_DEVELOPER_MODE_PARM] = dm;
                    OS.Instance.PutSettings(SETTINGS_GROUP_NAME, settings);

                    payload = new ArgMap();
                    payload["value"] = dm;
                    cm.PublishLocal(SETTINGS_DEVELOPER_MODE_PARM, payload);
                }
            }
            else
            {
                ArgMap settings = OS.Instance.GetSettings(SETTINGS_GROUP_NAME) ?? new ArgMap();
                ArgMap dm = settings.GetArgMap(SETTINGS_DEVELOPER_MODE_PARM) ?? new ArgMap();
                dm.Add(valueMap);
                settings[SETTINGS_DEVELOPER_MODE_PARM] = dm;
                OS.Instance.PutSettings(SETTINGS_GROUP_NAME, settings);
            }
        }

        /// <summary>
        /// A back-button publish acts only when its value is true; the return value of
        /// OnBackPressed is dropped here.
        /// </summary>
        public virtual void backButtonHandler(String destination, ArgMap payload)
        {
            if(payload.GetBool("value"))
                this.OnBackPressed();
        }

        /// <summary>
        /// Allows one plugin push per 1000 ms. The time is recorded before the payload is checked,
        /// so even an invalid publish blocks the next second. The plugin path comes from "value"
        /// inside "value". The new info holds only the path, and PushMApp adds the name. Nothing is
        /// pushed unless the host approves.
        /// </summary>
        public virtual void addSubHandler(String destination, ArgMap payload)
        {
            var time = CommunicationUtilities.GetRelativeTimeMilliseconds();
            if (time - lastMAppStartByPubTime < 1000) // ignore multiple publish clicks within a second
            {
                return;
            }
            lastMAppStartByPubTime = time;
            ArgMap valueParm;
            valueParm = payload.GetArgMap("value");
            if (valueParm == null)
                return;
            String pluginPath = valueParm.GetString("value");
            if (pluginPath == null)
                return;
            log.Info("Activating plugin: " + pluginPath);
            ArgMap mAppInfo = new ArgMap();
            mAppInfo["path"] = pluginPath;
            if (mDelegate.MAppPushApprover(mAppInfo))
                PushMApp(mAppInfo);
        }

        /// <summary>
        /// Uses the same 1000 ms throttle with its own timestamp. When an mApp is on the stack, the
        /// URL is first passed through that top mApp's GuiResources.ParseString, so its resources
        /// can rewrite it.
        /// </summary>
        public virtual void startBrowserSubHandler(String destination, ArgMap payload)
        {

            var time = CommunicationUtilities.GetRelativeTimeMilliseconds();
            if (time - lastBrowserUrlPubTime < 1000) // ignore multiple publish clicks within a second
            {
                return;
            }
            lastBrowserUrlPubTime = time;
            ArgMap valueParm;
            valueParm = payload.GetArgMap("value");
            if (valueParm == null)
                return;
            String url = valueParm.GetString("value");
            if (url == null)
                return;

            KfMApp app;
            if (mAppStack.TryPeek(out app))
                url = app.GuiResources.ParseString(url);

            log.Info("Requesting browser url: " + url);
            Platform.Instance.StartBrowser(url);
        }

        /// <summary>
        /// Does nothing before OnCreate has created the home mApp. On the first call the home
        /// mApp's own info becomes the bottom stack entry. That push is only queued here, while
        /// MAppStart is called on every OnStart.
        /// </summary>
        public virtual void OnStart()
        {
            OS.Instance.LogEvent("onStart");
            if (homeMApp == null)
            {
                return;
            }

            if (!_hasStartedHomeMApp)
            {
                _hasStartedHomeMApp = true;
                ArgMap mAppInfo = homeMApp.MAppInfo;
                if (mAppInfo != null)
                {
                    PushMApp(mAppInfo);
                }
            }

            homeMApp.MAppStart();
        }

        private void HomeMAppResume()
        {
            if (splashScreenFinished && !paused)
                if (homeMApp != null)
                    homeMApp.MAppResume();
        }

        /// <summary>
        /// paused is cleared before HomeMAppResume, which would otherwise refuse. The mApp resume
        /// is then queued.
        /// </summary>
        public virtual void OnResume()
        {
            OS.Instance.LogEvent("onResume");
            paused = false;
            HomeMAppResume();

            ResumeMapp();
        }

        public virtual void EnableMAppData()
        {

        }


        /// <summary>
        /// Both the home pause and the mApp Pause task are skipped when no home mApp exists.
        /// </summary>
        public virtual void OnPause()
        {
            OS.Instance.LogEvent("onPause");
            paused = true;
            if (homeMApp != null)
            {
                homeMApp.MAppPause();
                PauseMapp();
            }
        }

        public virtual void OnStop()
        {
            OS.Instance.LogEvent("onStop");
        }

        /// <summary>
        /// Shutdown is queued before homeMApp is nulled. ShutdownTask checks homeMApp itself, so if
        /// it runs after this point the home mApp is not told of those pops. The home mApp is
        /// stopped and then closed, through a local copy, after the field is cleared.
        /// </summary>
        public virtual void OnDestroy()
        {
            OS.Instance.LogEvent("onDestroy");
            isCreated = false;
            _worker.AddWork(() =>
            {
                TaskQueueProcessor(new MAppTask(MAppTaskEnum.Shutdown, 0));
            });

            if (homeMApp != null)
            {
                var h = homeMApp;
                homeMApp = null;
                h.MAppStop();
                h.MAppClose();
            }

            _hasStartedHomeMApp = false;

            cm.RemoveLocalSubscriber(ADD_PLUGIN, this.addSubHandler);
            cm.RemoveLocalSubscriber(BACK_BUTTON, this.backButtonHandler);
            cm.RemoveLocalSubscriber(STARTBROWSER, this.startBrowserSubHandler);
            mAppStatusList.Clear();
        }

        /// <summary>
        /// True when the stack holds at most the bottom entry.
        /// </summary>
        public virtual bool IsHomeActive
        {
            get
            {
                // Note that, there happens to be a race condition where this could
                //    return true when home is not active due to home not having
                //    processed the pop command, but this is good enough for now
                return mAppStack.Count <= 1;
            }
        }

        /// <summary>
        /// Mutates the caller's map by adding the name when it is missing. The loading flag is set
        /// on the current top mApp (nothing happens if the stack is empty) before the Push task is
        /// queued.
        /// </summary>
        public virtual void PushMApp(ArgMap mAppInfo)
        {
            // hack to "fix up" mAppInfo name if it was left out
            if (!mAppInfo.ContainsKey("name"))
            {
                Destination d = new Destination(mAppInfo.GetString("path"));
                mAppInfo["name"] = d.ServiceName;
            }

            SetMAppStatus(null, "mAppIsLoading", true, true);

            mAppTaskBusy = true;
            _worker.AddWork(() =>
            {
                TaskQueueProcessor(new MAppTask(MAppTaskEnum.Push, mAppInfo));
            });

        }

        /// <summary>
        /// level is the number of mApps to keep; -1 lets PopTask pop just the top one.
        /// </summary>
        public virtual void PopMApp(int level = -1)
        {
            if (finishing)
                return;

            mAppTaskBusy = true;
            _worker.AddWork(() =>
            {
                TaskQueueProcessor(new MAppTask(MAppTaskEnum.Pop, level));
            });

        }

        /// <summary>
        /// PauseMapp and ResumeMapp only queue the task; the mAppPaused flag in TaskQueueProcessor
        /// decides whether anything changes.
        /// </summary>
        public virtual void PauseMapp()
        {
            if (finishing)
                return;
            mAppTaskBusy = true;
            _worker.AddWork(() =>
            {
                TaskQueueProcessor(new MAppTask(MAppTaskEnum.Pause, 0));
            });
        }

        public virtual void ResumeMapp()
        {
            if (finishing)
                return;
            mAppTaskBusy = true;
            _worker.AddWork(() =>
            {
                TaskQueueProcessor(new MAppTask(MAppTaskEnum.Resume, 0));
            });

        }

        /// <summary>
        /// Runs one task on the worker and logs any exception it throws. Afterwards the busy flag
        /// stays set only if more work is waiting. Shutdown returns early and leaves the flag as it
        /// was.
        /// </summary>
        private void TaskQueueProcessor(MAppTask task)
        {
            KfMApp currentApp = null;

            try
            {
                OS.Instance.TimeLog.Stamp("GenMViewerHelper:Task: {0}", task.taskType);
                switch (task.taskType)
                {
                    case MAppTaskEnum.Push:
                        PushTask(task);
                        break;
                    case MAppTaskEnum.Pop:
                        PopTask(task);
                        break;
                    case MAppTaskEnum.Pause:
                        // An mApp with no Parent was pushed onto an empty stack, and it is never
                        // paused or resumed here; the flag is updated either way.
                        if (!mAppPaused && mAppStack.TryPeek(out currentApp) && currentApp.Parent != null)
                        {
                            currentApp.Pause();
                        }
                        mAppPaused = true;
                        break;
                    case MAppTaskEnum.Resume:
                        if (mAppPaused && mAppStack.TryPeek(out currentApp) && currentApp.Parent != null)
                        {
                            currentApp.Resume();
                        }
                        mAppPaused = false;
                        break;
                    case MAppTaskEnum.Shutdown:
                        ShutdownTask(task);
                        return;
                    case MAppTaskEnum.UpdateFromSystemAttributes:
                        UpdateFromSystemAttributesTask(task);
                        break;
                }
            }
            catch (Exception ex)
            {
                log.Error("Error processing mAppTask", ex);
            }
            if (mAppTaskBusy)
                mAppTaskBusy = !_worker.IsEmpty;
        }

        /// <summary>
        /// Example with 4 mApps and popTo 2: two are popped, and the home mApp is told of new top
        /// indexes 2 and then 1. The first one popped, the old top, stays open until after the
        /// switch; the rest close at once. The new mApp gets the current top as parent (null on an
        /// empty stack), a back button only if it has a parent, and its stack index as "mAppIndex".
        /// A popTo of 0 or less, or one that is missing, trims nothing.
        /// </summary>
        private void PushTask(MAppTask task)
        {
            string appName = task.mAppInfoMap.GetString("name", "unknown");
            IHomeMApp h = homeMApp; // avoid potential threading issue
            if (h == null)
                return;

            try
            {
                KfMApp prevApp;
                if (!mAppStack.TryPeek(out prevApp))
                    prevApp = null;

                int popTo = task.mAppInfoMap.GetInt("popTo", -1);
                // Int32.MaxValue makes the trimming loop skip, and it is also the level passed on
                // to the host.
                if (popTo <= 0)
                    popTo = Int32.MaxValue;

                // Remove anything above popTo level. Premature popTo will be handled by MAppPopped so the mApp can clean itself up. 
                bool prevAppPopped = false;
                while (popTo < mAppStack.Count)
                {
                    KfMApp topApp;
                    if (!mAppStack.TryPop(out topApp))
                        topApp = null;
                    h.MAppPopped(mAppStack.Count - 1);
                    if (!prevAppPopped)
                        prevAppPopped = true;
                    else if (topApp != null)
                        topApp.Close();
                }

                KfMApp parentApp;
                if (!mAppStack.TryPeek(out parentApp))
                    parentApp = null;

                KfMApp currentApp = new KfMApp(parentApp);
                OS.Instance.TimeLog.Stamp("GenMViewerHelper:Task: Loading GUI for {0}", appName);
                currentApp.LoadGui(task.mAppInfoMap);
                currentApp.ShowBackButton = parentApp != null;
                mAppStack.Push(currentApp);
                SetMAppStatus(currentApp, "mAppIndex", mAppStack.Count - 1, false);

                OS.Instance.TimeLog.Stamp("GenMViewerHelper:Task: Switching UI to {0}", appName);
                SwitchMApp(popTo, true, currentApp, prevApp);
                // Closing the old top only after SwitchMApp keeps it open while the host switches
                // to the new one.
                if (prevAppPopped && prevApp != null)
                    prevApp.Close();
            }
            catch (KfException ex)
            {
                SetMAppStatus(null, "mAppIsLoading", false, false);
                SetMAppStatus(null, "mAppLoadingErrorCode", ex.errCode, false, true);
            }
            catch (Exception ex)
            {
                log.Error("Unable to load mApp " + appName, ex);
                SetMAppStatus(null, "mAppIsLoading", false, false);
                SetMAppStatus(null, "mAppLoadingErrorCode", (int)Keysight.MobileX.Errors.KFS_KfMAppException, false, true);
            }
        }

        /// <summary>
        /// Everything runs through InvokeOnMainThread. The attribute and status event handlers move
        /// from the old mApp to the new one, and title, back label and orientation are refreshed
        /// from the current top of the stack. The new mApp is resumed unless the viewer is paused
        /// or it has no parent. Visibility is handed over around the host's MAppShowApp call, and
        /// the new mApp's loading flag is cleared with home notified.
        /// </summary>
        private void SwitchMApp(int popTo, bool isMAppNew, KfMApp kfMApp, KfMApp oldApp)
        {
            if (kfMApp == null)
                return;

            Platform.Instance.InvokeOnMainThread(() =>
            {
                OS.Instance.TimeLog.Stamp("SwitchMApp Begin Size={0}", mDelegate.LayoutSize);

                if (oldApp != null)
                    oldApp.SystemAttributesChanged -= SystemAttrsChanged;
                kfMApp.SystemAttributesChanged += SystemAttrsChanged;
                UpdateFromSystemAttributes();
                if (!mAppPaused && kfMApp.Parent != null)
                {
                    kfMApp.Resume();
                }
                OS.Instance.LogEvent("mApp changing to " + kfMApp.Name);
                if (oldApp != null)
                    oldApp.GuiResources.IsVisible = false;
                mDelegate.MAppShowApp(popTo, kfMApp, isMAppNew);
                kfMApp.GuiResources.IsVisible = true;
                if (oldApp != null)
                    oldApp.StatusChanged -= StatusChangedRelay;
                kfMApp.StatusChanged += StatusChangedRelay;

                SetMAppStatus(kfMApp, "mAppIsLoading", false, true);

                // need to delay pausing mapp until new gui is set
                if (oldApp != null && oldApp.Parent != null)
                {
                    oldApp.Pause();
                    SetMAppStatus(oldApp, "mAppIsLoading", false, true);
                }
                OS.Instance.TimeLog.Stamp("SwitchMApp End Size={0}", mDelegate.LayoutSize);
                OS.Instance.LogEvent("mApp now " + kfMApp.Name);
            });
        }

        /// <summary>
        /// Forwards the status changes of the visible mApp to the home mApp, if there is one.
        /// </summary>
        private void StatusChangedRelay(object sender, KfMAppStatusChangedEventArgs e)
        {
            if (homeMApp != null)
            {
                homeMApp.MAppStatusChange(e.status);
            }
        }

        /// <summary>
        /// Only title, backLabel or screenOrientation changes trigger a refresh. It passes through
        /// the worker and then back to the main thread, after any tasks queued ahead of it.
        /// </summary>
        private void SystemAttrsChanged(object mAppObj, SystemAttributesChangedEventArgs scea)
        {
            var attrs = scea.Attributes;
            if (attrs.ContainsKey("title") || attrs.ContainsKey("backLabel") || attrs.ContainsKey("screenOrientation"))
            {
                MAppTask sysTask = new MAppTask(MAppTaskEnum.UpdateFromSystemAttributes, null);
                _worker.AddWork(() =>
                {
                    TaskQueueProcessor(sysTask);
                });
            }
        }

        /// <summary>
        /// popToLevel is the number of mApps to keep. A negative level means one less than the
        /// current count, but at least 1: with a count of 3 it is 2, so one mApp is popped; with a
        /// count of 1 nothing is popped. The switch happens once, when the count reaches the
        /// target, with the original top as the old mApp, and each popped mApp is closed after
        /// that. When only the bottom entry is left, the home mApp gets MAppActive.
        /// </summary>
        private void PopTask(MAppTask task)
        {
            IHomeMApp h = homeMApp;
            if (h == null)
                return;

            try
            {

                int popToLevel = task.popToLevel;

                if (popToLevel < 0)
                    popToLevel = mAppStack.Count > 1 ? mAppStack.Count - 1 : 1;
                KfMApp oldApp;
                if (!mAppStack.TryPeek(out oldApp))
                    oldApp = null;

                while (mAppStack.Count > popToLevel)
                {
                    KfMApp topApp;
                    if (!mAppStack.TryPop(out topApp))
                        topApp = null;
                    h.MAppPopped(mAppStack.Count - 1);
                    if (mAppStack.Count == popToLevel)
                    {
                        KfMApp newTopApp;
                        if (!mAppStack.TryPeek(out newTopApp))
                            newTopApp = null;
                        // With a target of 0 the new top is null, and SwitchMApp returns without
                        // switching.
                        SwitchMApp(popToLevel, false, newTopApp, oldApp);
                    }
                    if (topApp != null)
                        topApp.Close();
                }
                if (mAppStack.Count == 1)
                    h.MAppActive();
            }
            catch (Exception ex)
            {
                log.Error("Unable to pop mApp", ex);
            }
        }

        /// <summary>
        /// Pops and closes every mApp and tells the home mApp (if still set) of each new top index.
        /// No switch is made.
        /// </summary>
        private void ShutdownTask(MAppTask task)
        {
            KfMApp kfmApp;
            while (mAppStack.TryPop(out kfmApp))
            {
                if (homeMApp != null)
                    homeMApp.MAppPopped(mAppStack.Count - 1);
                kfmApp.Close();
            }
        }

        private void UpdateFromSystemAttributesTask(MAppTask task)
        {
            Platform.Instance.InvokeOnMainThread(() =>
            {
                UpdateFromSystemAttributes();
            });
        }

        /// <summary>
        /// Reads the top mApp's attributes and does nothing on an empty stack. A non-empty
        /// messageBoxBackLabel overrides backLabel. With no backLabel, "defaultBackLabel" or "Back"
        /// is used when there is an mApp to return to, and "" is used at the bottom. An explicit
        /// empty backLabel is kept. Orientation is passed on even when null.
        /// </summary>
        private void UpdateFromSystemAttributes()
        {
            KfMApp app = null;
            if (!mAppStack.TryPeek(out app))
                return;

            var attrs = app.SystemAttributes;

            SetTitle();


            string label = attrs.GetString("backLabel");
            String messageBoxBackLabel = attrs.GetString("messageBoxBackLabel", "");
            if (!String.IsNullOrEmpty(messageBoxBackLabel))
                label = messageBoxBackLabel;
            if (label == null)
            {
                if (mAppStack.Count > 1)
                {
                    label = attrs.GetString("defaultBackLabel");
                    if (String.IsNullOrEmpty(label))
                        label = "Back";
                }
                else
                    label = "";
            }
            mDelegate.MAppSetBackLabel(label);
            String orientation = attrs.GetString("screenOrientation");
            mDelegate.MAppSetOrientation(orientation);
        }

        /// <summary>
        /// ConcurrentStack enumerates from the top, so this walks from the visible mApp down. It
        /// uses the first title (or name, when the title is empty) that is non-empty and does not
        /// start with "&lt;". Example: a top mApp titled "&lt;x&gt;" over a parent titled
        /// "Settings" gives "Settings". If none fits, "Keysight" is used. With displayStartupTime
        /// set, the startup time replaces the title during the first 30 s after this helper was
        /// created.
        /// </summary>
        private void SetTitle()
        {
            String title = "";
            for (int i = 0; i < mAppStack.Count; ++i)
            {
                KfMApp kfmApp = mAppStack.ElementAt(i);
                title = kfmApp.SystemAttributes.GetString("title");
                if (String.IsNullOrEmpty(title))
                    title = kfmApp.Name; // default
                if (title == null || title.Length > 0 && !title.StartsWith("<", StringComparison.Ordinal))
                    break;
            }
            if (String.IsNullOrEmpty(title) || title.StartsWith("<", StringComparison.Ordinal))
                title = "Keysight"; // ultimate default

            if (SystemProperties.GetBool("displayStartupTime"))
            {
                if (CommunicationUtilities.GetRelativeTimeMilliseconds() < createTime + 30000)
                    title = "Start time = " + SystemProperties.GetLong("startupTime");
            }
            mDelegate.MAppSetTitle(title);
        }

        /// <summary>
        /// While a task is pending the press is swallowed (true). Otherwise the top mApp may handle
        /// it itself. If it does not, the result is true unless only home is active, and a
        /// one-level pop is requested if the host approves. At home that pop removes nothing and
        /// only triggers MAppActive.
        /// </summary>
        public virtual bool OnBackPressed()
        {
            OS.Instance.LogEvent("onBackPressed");
            if (mAppTaskBusy)
            {
                return true; // but busy so no-op here
            }

            bool alreadyHandled = false;
            KfMApp currentApp;

            // Give the mApp a chance to handle its own back presses before messing with the mApp stack.
            if (mAppStack.TryPeek(out currentApp) && currentApp.OnBackPressed())
                alreadyHandled = true;

            if (!alreadyHandled)
            {
                //  Has not actually been handled yet, so pop mApp if frame isn't already home
                alreadyHandled = !IsHomeActive;
                if (mDelegate.MAppPopApprover())
                    PopMApp(-1);
            }
            return alreadyHandled;
        }

        public virtual void SetMAppStatus(KfMApp mApp, String key, Object value, bool notifyHome)
        {
            SetMAppStatus(mApp, key, value, notifyHome, false);
        }

        /// <summary>
        /// A null mApp means the current top; with an empty stack nothing is set.
        /// </summary>
        public virtual void SetMAppStatus(KfMApp mApp, String key, Object value, bool notifyHome, bool autoClear)
        {
            if (mApp == null && !mAppStack.TryPeek(out mApp))
                return;

            mApp.SetMAppStatus(key, value, notifyHome, autoClear);
        }

        public byte[] LoadResource(string name)
        {
            return Platform.Instance.LoadResource(name);
        }

        public void StartWebBrowser(string url)
        {
            Platform.Instance.StartBrowser(url);
        }

        public virtual String StartupUrl { set { startupUrl = value; } }

        public ArgMap SystemProperties { get { return Platform.Instance.SystemProperties; } }
        public ArgMap AppConfig { get { return Platform.Instance.AppConfig; } }

        /// <summary>
        /// Only the visible mApp is laid out again for the new size.
        /// </summary>
        public virtual void OnConfigurationChanged(RectangleF mainSize)
        {
            OS.Instance.LogEvent("OnConfigurationChanged");
            KfMApp currApp = null;
            if (mAppStack.TryPeek(out currApp))
            {
                currApp.LayoutView(mainSize);
            }
        }

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Has no body here, so disposing releases nothing unless a subclass overrides it.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {

        }


        #endregion
    }
}
