/*
 * Lets callers start an Android intent and receive its result as a callback. StartIntent takes a
 * fresh request code from a counter and stores the callback under it. OnActivityResult removes
 * that callback under the same lock and runs it outside the lock, so each callback runs once.
 */
using System;
using System.Collections.Generic;
using Android.App;
using Android.Content;

namespace Keysight.MobileX.AppLibrary
{
    public abstract class AndroidActivity : Activity
    {
        protected override void OnActivityResult (int requestCode, Android.App.Result resultCode, Intent intent)
        {
            Action<Android.App.Result, Intent> onResult;
            lock (_intentLock)
            {
                // A request code that StartIntent did not issue finds no callback, and the result
                // is ignored.
                if (_intentActions.TryGetValue (requestCode, out onResult))
                {
                    _intentActions.Remove (requestCode);
                }
            }
            if (onResult != null)
            {
                onResult (resultCode, intent);
            }
        }

        internal void StartIntent (Intent i, Action<Android.App.Result, Intent> onResult)
        {
            int requestCode;
            lock (_intentLock)
            {
                requestCode = _requestCounter++;
                _intentActions [requestCode] = onResult;
            }
            // The callback is stored before the activity starts, so a quick result still finds it.
            StartActivityForResult (i, requestCode);
        }

        int _requestCounter = 21037;
        Dictionary<int, Action<Android.App.Result, Intent>> _intentActions = new Dictionary<int, Action<Android.App.Result, Intent>> ();
        object _intentLock = new object ();
    }
}
