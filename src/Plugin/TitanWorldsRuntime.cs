/*
 * Queues failure messages from any thread and shows them one at a time on Unity's main loop, once
 * a dialog group exists and no other message box is open. The same loop also retries the plugin's
 * runtime version check, at most once per second of unscaled time. Enqueue and ClearNotifications
 * share the Pending queue under its lock. _pendingCount mirrors the queue's count so Update can
 * skip taking the lock on frames with nothing queued. A notification leaves the queue only after a
 * box was created for it; otherwise RetryLater pushes the next attempt one second out and logs the
 * reason once for that notification.
 */
using System;
using System.Collections.Generic;
using TitanWorlds.Diagnostics;
using UnityEngine;
using UnityEngine.UI;

namespace TitanWorlds.Plugin
{
    /// <summary>
    /// Per-frame driver that retries the runtime game-version check once per second until it is verified,
    /// and shows queued failure notifications in a message box once the game's dialog UI is available.
    /// </summary>
    public sealed class TitanWorldsRuntime : MonoBehaviour
    {
        void Update()
        {
            if (TitanWorldsPlugin.IsActive && !TitanWorldsPlugin.GameVersionVerified
                && UnityEngine.Time.unscaledTime >= _nextVersionCheck)
            {
                // The next check is scheduled before the call, so a throwing check still waits one
                // second instead of running every frame.
                _nextVersionCheck = UnityEngine.Time.unscaledTime + 1f;
                try { TitanWorldsPlugin.TryVerifyRuntimeVersion(); }
                catch (Exception exception)
                { TitanWorldsPlugin.SafeLogWarning("TW_VERSION_CHECK_ERROR " + exception.GetType().Name + ": " + exception.Message); }
            }

            if (_pendingCount == 0 || UnityEngine.Time.unscaledTime < _nextNotificationAttempt
                || UIDialogGroup.Instance == null || UIMessageBox.activeCount > 0) return;

            PendingNotification notification;
            lock (Pending) notification = Pending.Count == 0 ? null : Pending.Peek();
            if (notification == null) return;
            try
            {
                if (UIMessageBox.Show("Titan Worlds", notification.Message, "OK", 3) != null)
                {
                    lock (Pending)
                    {
                        // The head is compared by reference because the queue may have been
                        // cleared or changed while the box was shown, and only the exact entry
                        // that was displayed may be removed.
                        if (Pending.Count > 0 && ReferenceEquals(Pending.Peek(), notification))
                            Pending.Dequeue();
                        _pendingCount = Pending.Count;
                    }
                    return;
                }
                RetryLater(notification, "message box could not be created");
            }
            catch (Exception exception)
            {
                RetryLater(notification, exception.GetType().Name + ": " + exception.Message);
            }
        }

        static readonly Queue<PendingNotification> Pending = new Queue<PendingNotification>();
        static volatile int _pendingCount;
        float _nextVersionCheck;
        float _nextNotificationAttempt;

        internal static void ClearNotifications()
        {
            lock (Pending) { Pending.Clear(); _pendingCount = 0; }
        }

        internal static void Enqueue(string message)
        {
            if (string.IsNullOrEmpty(message)) return;
            lock (Pending)
            {
                // Duplicate texts are dropped by ordinal comparison, so a repeated failure
                // produces only one box.
                foreach (PendingNotification existing in Pending)
                    if (string.Equals(existing.Message, message, StringComparison.Ordinal)) return;
                Pending.Enqueue(new PendingNotification { Message = message });
                _pendingCount = Pending.Count;
            }
        }

        void RetryLater(PendingNotification notification, string reason)
        {
            _nextNotificationAttempt = UnityEngine.Time.unscaledTime + 1f;
            // Logging once per notification keeps the once-per-second retry from flooding the log.
            if (notification.WarningLogged) return;
            notification.WarningLogged = true;
            TitanWorldsPlugin.SafeLogWarning("TW_NOTIFY_RETRY " + reason
                + "; failure notification retained until the UI is available.");
        }

        sealed class PendingNotification
        {
            public string Message;
            public bool WarningLogged;
        }
    }

}
