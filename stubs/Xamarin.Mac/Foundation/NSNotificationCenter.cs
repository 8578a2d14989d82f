// Stand-in for the macOS SDK (Foundation.NSNotificationCenter, NSDistributedNotificationCenter, NSNotification).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using StandIn;

namespace Foundation
{
    public class NSNotification : NSObject
    {
        internal NSNotification()
        {
        }
    }

    /// <summary>
    /// Observers of both centers share one list. The first AddObserver starts a poll of the state
    /// file's "notifications" every 200 ms; each new entry is posted once, in order, to the
    /// observers of its name.
    /// </summary>
    public class NSNotificationCenter : NSObject
    {
        private static readonly List<KeyValuePair<string, Action<NSNotification>>> _observers = new List<KeyValuePair<string, Action<NSNotification>>>();
        private static Thread _poll;
        private static int _posted;

        internal NSNotificationCenter()
        {
        }

        public NSObject AddObserver(NSString aName, Action<NSNotification> notify)
        {
            lock (_observers)
            {
                _observers.Add(new KeyValuePair<string, Action<NSNotification>>(aName.ToString(), notify));
                if (_poll == null)
                {
                    _poll = new Thread(Poll) { IsBackground = true, Name = "NSNotificationCenter stand-in" };
                    _poll.Start();
                }
            }
            return new NSObject();
        }

        private static void Poll()
        {
            while (true)
            {
                Thread.Sleep(200);
                string[] names;
                try
                {
                    var notifications = StandInState.Read()?["notifications"]?.AsArray();
                    names = notifications == null ? new string[0] : notifications.Select(n => n.GetValue<string>()).ToArray();
                }
                catch (Exception ex) when (ex is IOException || ex is JsonException)
                {
                    // Read while being rewritten: try again on the next poll.
                    continue;
                }
                // A rewrite with fewer entries starts counting from its current length.
                var start = names.Length < _posted ? names.Length : _posted;
                _posted = names.Length;
                for (var i = start; i < names.Length; i++)
                {
                    Action<NSNotification>[] observers;
                    lock (_observers)
                    {
                        observers = _observers.Where(o => o.Key == names[i]).Select(o => o.Value).ToArray();
                    }
                    foreach (var notify in observers)
                    {
                        notify(new NSNotification());
                    }
                }
            }
        }
    }

    public class NSDistributedNotificationCenter : NSNotificationCenter
    {
        public static NSDistributedNotificationCenter DefaultCenter { get; } = new NSDistributedNotificationCenter();

        internal NSDistributedNotificationCenter()
        {
        }
    }
}
