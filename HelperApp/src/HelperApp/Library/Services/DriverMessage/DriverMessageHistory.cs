/*
 * Throttles user notifications by their exact text. CanShow allows a given text again only after a
 * minute has passed since it was last allowed, and records each allowed showing. The history holds
 * at most 50 texts; when a new text goes past that limit, the entry with the earliest timestamp is
 * evicted. All reads and writes lock the dictionary itself, so concurrent calls run one at a time.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Linq;

#endregion

namespace HelperApp.Library.Services.DriverMessage
{
    /// <summary>
    /// Tracks which messages have been shown to the user recently, to avoid overloading them with closely repeated notifications.
    /// </summary>
    internal class DriverMessageHistory
    {
        #region Fields

        private static readonly TimeSpan _minimumTimeBetweenMessages = TimeSpan.FromMinutes(1);
        private const int _maximumNumberOfRecentMessages = 50;
        private readonly Dictionary<string, DateTime> _lastSeenTimestampsByMessage = new Dictionary<string, DateTime>();

        #endregion Fields

        #region Methods
        /// <summary>
        /// Determines whether [can show] [the specified message].
        /// </summary>
        /// <param name="message">The message.</param>
        public bool CanShow(String message)
        {
            lock (_lastSeenTimestampsByMessage)
            {
                // UTC keeps intervals unaffected by local clock shifts such as daylight saving.
                DateTime now = DateTime.UtcNow;
                if (_lastSeenTimestampsByMessage.TryGetValue(message, out DateTime lastSeenTimestamp))
                {
                    // A repeat 30 seconds after an allowed showing returns false and keeps the old
                    // timestamp, so the minute counts from the last allowed showing.
                    if (now - lastSeenTimestamp >= _minimumTimeBetweenMessages)
                    {
                        _lastSeenTimestampsByMessage[message] = now;
                        return true;
                    }
                    return false;
                }
                _lastSeenTimestampsByMessage.Add(message, now);
                // The 51st distinct text raises the count to 51, and trimming brings it back to
                // 50.
                if (_lastSeenTimestampsByMessage.Count > _maximumNumberOfRecentMessages)
                {
                    TrimOldestMessage();
                }
                return true;
            }
        }

        /// <summary>
        /// Removes the earliest message.
        /// </summary>
        private void TrimOldestMessage()
        {
            // The count exceeds 50 here, so Aggregate never sees an empty sequence. On equal
            // timestamps, the earlier-enumerated entry is kept as the oldest.
            var oldestMessage = _lastSeenTimestampsByMessage.Aggregate((entry1, entry2) => entry1.Value <= entry2.Value ? entry1 : entry2);
            _lastSeenTimestampsByMessage.Remove(oldestMessage.Key);
        }

        #endregion Methods
    }

}
