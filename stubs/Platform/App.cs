// Stand-in for the phone platform's Android.App types (Mono.Android), a host that these machines lack.
// The platform's screens are not here: an activity started for a result is answered at once with
// the answer a test or example set, through OnActivityResult, as the platform answers later.
using Android.Bluetooth;
using Android.Content;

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
    }
}
