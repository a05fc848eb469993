// Stand-in for the phone platform's Android.Content and Android.Preferences types (Mono.Android),
// a host that these machines lack. A broadcast reaches, at once, every receiver registered for its action.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Android.Content
{
    public class Context
    {
        static readonly List<Tuple<Context, BroadcastReceiver, IntentFilter>> _receivers = new List<Tuple<Context, BroadcastReceiver, IntentFilter>>();

        public Intent RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter)
        {
            lock (_receivers)
            {
                _receivers.Add(Tuple.Create(this, receiver, filter));
            }
            return null;
        }

        internal static void Broadcast(Intent intent)
        {
            List<Tuple<Context, BroadcastReceiver, IntentFilter>> matching;
            lock (_receivers)
            {
                matching = _receivers.FindAll(r => r.Item3.Action == intent.Action);
            }
            foreach (var r in matching)
            {
                r.Item2.OnReceive(r.Item1, intent);
            }
        }
    }

    public class IntentFilter
    {
        public IntentFilter(string action)
        {
            Action = action;
        }

        internal string Action { get; private set; }
    }

    public class Intent
    {
        readonly Dictionary<string, Java.Lang.Object> _extras = new Dictionary<string, Java.Lang.Object>();

        public Intent(string action)
        {
            Action = action;
        }

        public string Action { get; private set; }

        public Intent PutExtra(string name, Java.Lang.Object value)
        {
            _extras[name] = value;
            return this;
        }

        public Java.Lang.Object GetParcelableExtra(string name)
        {
            Java.Lang.Object value;
            return _extras.TryGetValue(name, out value) ? value : null;
        }
    }

    public abstract class BroadcastReceiver
    {
        public abstract void OnReceive(Context context, Intent intent);
    }

    public interface ISharedPreferences
    {
        IDictionary<string, object> All { get; }
    }
}

namespace Android.Preferences
{
    using Android.Content;

    public static class PreferenceManager
    {
        // One preference store per context, kept in memory; a test or example fills All.
        class Store : ISharedPreferences
        {
            public IDictionary<string, object> All { get; } = new ConcurrentDictionary<string, object>();
        }

        static readonly ConditionalWeakTable<Context, Store> _stores = new ConditionalWeakTable<Context, Store>();

        public static ISharedPreferences GetDefaultSharedPreferences(Context context)
        {
            return _stores.GetValue(context, c => new Store());
        }
    }
}
