namespace MelreVan.Subscription
{
    /// <summary>
    /// Offline hardening for the subscription flow:
    ///   1. Clock-tampering detection — records the server clock at each online check,
    ///      so a later backwards manipulation of device time is detectable, see
    ///      IsClockTampered().
    ///   2. A time-based grace period — once offline, access survives for up to
    ///      GracePeriodHours past the last confirmed-online moment.
    /// </summary>
    public static class SubscriptionGuard
    {
        /// <summary>How far past the last confirmed-online moment offline access is
        /// still honored.</summary>
        public const double GracePeriodHours = 48;

        /// <summary>Allowed backward drift before local time is considered tampered
        /// (tolerates small clock adjustments).</summary>
        private const double TamperToleranceHours = 2;

        /// <summary>
        /// Both hold DateTime.Ticks strings of server time and are written together by
        /// RecordOnlineCheck.
        /// </summary>
        private const string LastSeenKey = "sub_guard_ts";
        private const string LastOnlineKey = "sub_guard_online";

        /// <summary>Sticky across offline relaunches; cleared only by
        /// RecordOnlineCheck() once a real server-clock check succeeds.</summary>
        private const string TamperFlagKey = "sub_guard_tamper";

        /// <summary>True once a time-rollback has been detected; stays true
        /// until a verified online check clears it.</summary>
        public static bool IsTamperFlagSet() => Preferences.Get(TamperFlagKey, false);

        private static void SetTamperFlag() => Preferences.Set(TamperFlagKey, true);

        private static void ClearTamperFlag() => Preferences.Set(TamperFlagKey, false);

        /// <summary>True if the device clock appears to have moved backwards
        /// relative to the last recorded server time.</summary>
        public static bool IsClockTampered()
        {
            // A previously-detected rollback sticks until a verified online check.
            if (IsTamperFlagSet()) return true;

            var last = Preferences.Get(LastSeenKey, "");
            // No reference point yet, so a rollback can't be detected.
            if (!long.TryParse(last, out var lastTicks)) return false;

            var lastSeen = new DateTime(lastTicks, DateTimeKind.Utc);
            // Example: last seen 12:00 UTC; a device time of 10:00 passes, 09:59 sets the flag.
            if (DateTime.UtcNow >= lastSeen.AddHours(-TamperToleranceHours)) return false;

            // Persisted so moving the clock forward again doesn't lift it.
            SetTamperFlag();
            return true; // time has gone backwards — treat as tampering
        }

        /// <summary>Call after any check against a real server clock — records
        /// <paramref name="serverTime"/> both as the reference point for the rollback
        /// check and as the last confirmed-online moment for the grace period, and
        /// clears <see cref="IsTamperFlagSet"/>.</summary>
        public static void RecordOnlineCheck(DateTime serverTime)
        {
            // Ticks drop the DateTimeKind and are read back as UTC, so serverTime must already be
            // UTC.
            Preferences.Set(LastSeenKey, serverTime.Ticks.ToString());
            Preferences.Set(LastOnlineKey, serverTime.Ticks.ToString());
            ClearTamperFlag();
        }

        /// <summary>True when offline access is no longer trusted: never confirmed
        /// online, the current time is before the last confirmed-online moment, or
        /// it is already past that moment plus GracePeriodHours.
        ///
        /// Checking both ends protects against clock tampering:
        ///  • Backward jump → time is before base → expired
        ///  • Forward jump  → time is already past deadline → expired
        ///  • Normal elapsed time without internet → both checks naturally pass until
        ///    the deadline is actually reached.
        /// </summary>
        public static bool IsGracePeriodExpired()
        {
            var last = Preferences.Get(LastOnlineKey, "");
            // A fresh install therefore gets no offline grace.
            if (!long.TryParse(last, out var lastTicks)) return true; // never confirmed online
            // Example: last online Mon 12:00 → offline access until Wed 12:00. Unlike
            // IsClockTampered there is no tolerance; even a minute before Mon 12:00 expires it.
            var lastOnline = new DateTime(lastTicks, DateTimeKind.Utc);

            // Backward check: current time before base → expired
            if (DateTime.UtcNow < lastOnline) return true;

            // Forward check: current time already past deadline → expired
            return DateTime.UtcNow > lastOnline.AddHours(GracePeriodHours);
        }
    }
}
