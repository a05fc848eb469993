// Stand-in for the phone platform's Android.App types (Mono.Android), a host that these machines lack.
// The platform's screens are not here: an activity started for a result is answered at once with
// the answer a test or example set, through OnActivityResult, as the platform answers later. What an
// activity is given to show (title, orientation, an activity to start) is recorded. The main thread
// runs what is posted to it, one action after another; Instrumentation drives an activity's life cycle.
using System;
using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
using System.Threading;
using Android.Bluetooth;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.OS;

namespace Android.App
{
    public enum Result
    {
        Canceled = 0,
        FirstUser = 1,
        Ok = -1
    }

    public class Application : Context
    {
    }

    public class PendingIntent
    {
    }

    public class Activity : Context
    {
        /// <summary>
        /// What the user answers to the next activity started for a result.
        /// </summary>
        public Result UserAnswer { get; set; } = Result.Ok;

        protected virtual void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
        }

        public void StartActivityForResult(Intent intent, int requestCode)
        {
            Result answer = UserAnswer;
            // The platform's prompt to enable the radio turns it on when the user agrees.
            if (intent.Action == BluetoothAdapter.ActionRequestEnable && answer == Result.Ok && BluetoothAdapter.DefaultAdapter != null)
            {
                BluetoothAdapter.DefaultAdapter.IsEnabled = true;
            }
            OnActivityResult(requestCode, answer, null);
        }

        public string Title { get; set; }

        public ScreenOrientation RequestedOrientation { get; set; }

        /// <summary>
        /// The intent this activity was started with.
        /// </summary>
        public Intent Intent { get; set; }

        public Resources Resources { get; } = new Resources();

        public bool IsFinishing { get; private set; }

        /// <summary>
        /// The last intent given to StartActivity.
        /// </summary>
        public Intent StartedActivity { get; private set; }

        public virtual void StartActivity(Intent intent)
        {
            StartedActivity = intent;
        }

        public void Finish()
        {
            IsFinishing = true;
        }

        public void RunOnUiThread(Action action)
        {
            if (Thread.CurrentThread == Instrumentation.MainThread)
                action();
            else
                Instrumentation.Post(action);
        }

        protected internal virtual void OnCreate(Bundle savedInstanceState)
        {
        }

        protected internal virtual void OnStart()
        {
        }

        protected internal virtual void OnResume()
        {
        }

        protected internal virtual void OnPause()
        {
        }

        protected internal virtual void OnStop()
        {
        }

        protected internal virtual void OnDestroy()
        {
        }

        public virtual void OnBackPressed()
        {
            Finish();
        }

        public virtual void OnConfigurationChanged(Configuration newConfig)
        {
            Resources.Configuration = newConfig;
        }
    }

    public class Instrumentation
    {
        static readonly BlockingCollection<Action> mainQueue = new BlockingCollection<Action>();

        internal static readonly Thread MainThread = StartMainThread();

        static Thread StartMainThread()
        {
            var thread = new Thread(() =>
            {
                foreach (Action action in mainQueue.GetConsumingEnumerable())
                    action();
            }) { IsBackground = true, Name = "main" };
            thread.Start();
            return thread;
        }

        internal static void Post(Action action)
        {
            mainQueue.Add(action);
        }

        /// <summary>
        /// Runs the action on the main thread and waits for it; what it throws is thrown here.
        /// </summary>
        public void RunOnMainSync(Action action)
        {
            if (Thread.CurrentThread == MainThread)
            {
                action();
                return;
            }
            ExceptionDispatchInfo error = null;
            using (var done = new ManualResetEventSlim())
            {
                Post(() =>
                {
                    try { action(); }
                    catch (Exception e) { error = ExceptionDispatchInfo.Capture(e); }
                    finally { done.Set(); }
                });
                done.Wait();
            }
            error?.Throw();
        }

        public void CallActivityOnCreate(Activity activity, Bundle icicle) { activity.OnCreate(icicle); }
        public void CallActivityOnStart(Activity activity) { activity.OnStart(); }
        public void CallActivityOnResume(Activity activity) { activity.OnResume(); }
        public void CallActivityOnPause(Activity activity) { activity.OnPause(); }
        public void CallActivityOnStop(Activity activity) { activity.OnStop(); }
        public void CallActivityOnDestroy(Activity activity) { activity.OnDestroy(); }
    }
}
