namespace MelreVan.Subscription
{
    /// <summary>
    /// Subscription state + activation. All UI gating reads CanUse(); nothing touches
    /// the UI layer here (listeners re-render on Changed).
    /// The tier, expiry and active promo code are cached locally so access survives
    /// offline use and restarts; RefreshAsync() re-checks them against the server.
    /// </summary>
    public sealed class SubscriptionService
    {
        // Product IDs — must match the four defined in Play Console.
        public const string BasicMonthly    = "melrevan_basic_monthly";
        public const string BasicYearly     = "melrevan_basic_yearly";
        public const string AdvancedMonthly = "melrevan_advanced_monthly";
        public const string AdvancedYearly  = "melrevan_advanced_yearly";

        public static SubscriptionService Instance { get; } = new();
        public SubscriptionInfo Current { get; private set; } = new();

        /// <summary>Why the current tier was last cleared/suspended — reset to
        /// BlockReason.None at the top of every RefreshAsync() call.</summary>
        public BlockReason LastBlockReason { get; private set; } = BlockReason.None;

        public event Action? Changed;

        /// <summary>
        /// A separate instance from PrimeFirebase.Shared, so its token cache is separate too.
        /// </summary>
        private readonly PrimeFirebase _firebase = new();

        private SubscriptionService() => LoadCached();

        // ---------------------------------------------------------------
        // Access decisions
        // ---------------------------------------------------------------

        /// <summary>Advanced features need the advanced tier; everything else any active tier.</summary>
        public bool CanUse(Feature f) =>
            f is Feature.Joystick or Feature.Stories
                ? Current.IsAdvanced
                : Current.IsBasicOrHigher;

        /// <summary>Which features the advanced tier adds on top.</summary>
        public static bool IsAdvancedFeature(Feature f) =>
            f is Feature.Joystick or Feature.Stories;

        // ---------------------------------------------------------------
        // Local cache (so access survives offline / app restarts)
        // ---------------------------------------------------------------

        private void LoadCached()
        {
            Current = new SubscriptionInfo
            {
                Tier = (SubscriptionTier)Preferences.Get("sub_tier", 0),
                ActivePromoCode = Preferences.Get("sub_promo", "") is { Length: > 0 } code ? code : null
            };
            // RoundtripKind keeps the UTC kind written by "O"; an empty value leaves ExpiryDate
            // null, meaning no expiry.
            if (DateTime.TryParse(Preferences.Get("sub_expiry", ""), null, System.Globalization.DateTimeStyles.RoundtripKind, out var exp))
                Current.ExpiryDate = exp;
        }

        private void SaveCached()
        {
            // Changed fires after every save, including from Suspend and ClearPromo.
            Preferences.Set("sub_tier", (int)Current.Tier);
            Preferences.Set("sub_expiry", Current.ExpiryDate?.ToString("O") ?? "");
            Preferences.Set("sub_promo", Current.ActivePromoCode ?? "");
            Changed?.Invoke();
        }

        // ---------------------------------------------------------------
        // Verification against the server
        // ---------------------------------------------------------------

        /// <summary>
        /// Re-checks the cached state:
        ///   1. Clock-tampering (SubscriptionGuard.IsClockTampered()) — time must not
        ///      have moved backwards. Only a successful server-clock check
        ///      (TryRecoverFromTamperAsync()) lifts it; otherwise access is suspended.
        ///   2. The cached promo code, if any, against its server mirror
        ///      (ValidatePromoAsync()).
        /// </summary>
        public async Task RefreshAsync()
        {
            // Reset so a reason from an earlier refresh doesn't outlive a successful one.
            LastBlockReason = BlockReason.None;

            // 1. Clock-tampering check — runs first and doesn't depend on being online.
            if (SubscriptionGuard.IsClockTampered() && !await TryRecoverFromTamperAsync())
            {
                // Suspend keeps the code and expiry, so a later refresh can restore the tier from
                // the server record.
                Suspend(BlockReason.ClockTampered);
                return;
            }

            // 2. Only a code still in the cache needs re-checking against the server.
            if (!string.IsNullOrEmpty(Current.ActivePromoCode))
                await ValidatePromoAsync();
        }

        /// <summary>
        /// Re-validates the cached promo code against its server mirror, using the
        /// server clock for expiry. Falls back to the offline grace period only when
        /// the server can't be reached, never when the code's expiry has passed.
        /// </summary>
        private async Task ValidatePromoAsync()
        {
            var code = Current.ActivePromoCode;
            try
            {
                // Server clock is authoritative — never trust device time for expiry
                var (serverTime, online) = await _firebase.GetServerTimeAsync();
                // Thrown to reach the catch below and its grace-period fallback.
                if (!online) throw new InvalidOperationException("offline");

                // A failed read also returns exists = false and takes the no-mirror branch below,
                // not the offline fallback.
                var (exists, expiresAt, serverTier) = await _firebase.GetPromoSubscriptionAsync(code);
                if (exists && expiresAt is not null)
                {
                    if (expiresAt > serverTime)
                    {
                        // Server record is authoritative — adopt it.
                        Current.ExpiryDate = expiresAt;
                        // Anything but "Advanced" (case-insensitive), null included, maps to
                        // Basic; the mirror stores Tier.ToString(), so enum names must match.
                        Current.Tier = string.Equals(serverTier, "Advanced", StringComparison.OrdinalIgnoreCase)
                            ? SubscriptionTier.Advanced : SubscriptionTier.Basic;
                        SaveCached();
                    }
                    else
                    {
                        // Expired server-side.
                        ClearPromo(BlockReason.PromoExpired);
                    }
                }
                else
                {
                    // No mirror, but the local expiry is still ahead of the server
                    // clock — re-write the mirror (best-effort) and keep access.
                    if (!exists && Current.ExpiryDate is { } localExp && localExp > serverTime)
                    {
                        // A tier of None here, as Suspend leaves it, comes back as Basic.
                        if (Current.Tier == SubscriptionTier.None)
                            Current.Tier = SubscriptionTier.Basic;
                        // Result ignored; the local state is saved either way.
                        await _firebase.SavePromoSubscriptionAsync(code, Current.Tier.ToString(), localExp);
                        SaveCached();
                    }
                    else if (!exists)
                        ClearPromo(BlockReason.PromoExpired);
                }
                // Reached for every server answer, including one that cleared the promo; it resets
                // both guard timestamps and the tamper flag.
                SubscriptionGuard.RecordOnlineCheck(serverTime);
            }
            catch
            {
                // Network/transport failure, not a policy decision — fall back to
                // the time-based grace period rather than shutting off instantly.
                if (SubscriptionGuard.IsGracePeriodExpired())
                    Suspend(BlockReason.OfflineGraceExpired);
            }
        }

        /// <summary>Lifts a sticky tamper flag (see <see cref="SubscriptionGuard.IsTamperFlagSet"/>)
        /// only when the server clock is reachable and the device clock is within
        /// <see cref="SubscriptionGuard.GracePeriodHours"/> of it.</summary>
        private async Task<bool> TryRecoverFromTamperAsync()
        {
            var (serverTime, online) = await _firebase.GetServerTimeAsync();
            // The device may be up to 48 h ahead or behind; one more than TamperToleranceHours
            // behind is flagged again on the next IsClockTampered call.
            if (!online || Math.Abs((DateTime.UtcNow - serverTime).TotalHours) > SubscriptionGuard.GracePeriodHours)
                return false;
            SubscriptionGuard.RecordOnlineCheck(serverTime);
            return true;
        }

        private void ClearPromo(BlockReason reason)
        {
            // Unlike Suspend, this forgets the code and expiry, so only a new activation restores
            // access.
            Current.Tier = SubscriptionTier.None;
            Current.ExpiryDate = null;
            Current.ActivePromoCode = null;
            LastBlockReason = reason;
            SaveCached();
        }

        private void Suspend(BlockReason reason)
        {
            Current.Tier = SubscriptionTier.None;
            LastBlockReason = reason;
            SaveCached();
        }

        // ---------------------------------------------------------------
        // Activation entry points
        // ---------------------------------------------------------------

        /// <summary>Buy a subscription — Android only; elsewhere use an activation code.</summary>
        public async Task<(bool ok, string message)> PurchaseAsync(string productId)
        {
            await Task.CompletedTask;
            return (false, "الاشتراك من جوجل بلاي متاح على أندرويد. على هذا الجهاز استخدم كود تفعيل");
        }

        /// <summary>Restore purchases on reinstall / new device (Android).</summary>
        public async Task<(bool ok, string message)> RestorePurchasesAsync()
        {
            await Task.CompletedTask;
            return (false, "استعادة المشتريات متاحة على أندرويد");
        }

        /// <summary>Apply a promo code (promo_codes/{type}/{code}).</summary>
        public async Task<(bool ok, string message)> ApplyPromoCodeAsync(string code)
        {
            // Lookups match only codes stored in upper case.
            var normalized = code.Trim().ToUpperInvariant();
            if (normalized.Length == 0)
                return (false, "الرجاء إدخال الكود");

            // The code's type determines both the tier and the term length.
            var (ok, type, message) = await _firebase.ValidatePromoCodeAsync(normalized);
            if (!ok) return (false, message);
            var tier = type.StartsWith("advanced", StringComparison.Ordinal)
                ? SubscriptionTier.Advanced : SubscriptionTier.Basic;

            // The online flag is dropped; when the server is unreachable, expiry starts from
            // device time.
            var (now, _) = await _firebase.GetServerTimeAsync();
            DateTime expiry;
            switch (type)
            {
                case "basic_1month":
                case "advanced_1month":
                    // AddMonths clamps the day: Jan 31 + 1 month → Feb 28 or 29.
                    expiry = now.AddMonths(1);
                    break;
                case "basic_3month":
                    expiry = now.AddMonths(3);
                    break;
                // Covers basic_1year, advanced_1year and any other type.
                default:
                    expiry = now.AddYears(1);
                    break;
            }

            // Written before marking the code used, so a failure here leaves the code unused and
            // the same code can be retried.
            if (!await _firebase.SavePromoSubscriptionAsync(normalized, tier.ToString(), expiry))
                return (false, "تعذّر إتمام التفعيل. تحقق من الإنترنت وأعد المحاولة بنفس الكود");

            // Best-effort; activation goes on even if this fails.
            await _firebase.MarkPromoCodeUsedAsync(type, normalized);

            Current.Tier = tier;
            Current.ExpiryDate = expiry;
            Current.ActivePromoCode = normalized;
            // Records the same time the expiry was based on, possibly device time.
            SubscriptionGuard.RecordOnlineCheck(now);
            SaveCached();

            // Must match the term mapping in the switch above.
            var duration = type switch { "basic_1month" or "advanced_1month" => "شهر واحد",
                                       "basic_3month" => "3 أشهر",
                                       _ => "سنة كاملة" };
            return (true, "تم تفعيل الكود! اشتراك " + (tier == SubscriptionTier.Advanced ? "متقدم" : "أساسي") + " لمدة " + duration);
        }

        /// <summary>Grant a tier from a store purchase; never replaces an active, higher promo tier.</summary>
        private void ApplyStoreTier(SubscriptionTier tier)
        {
            if (tier == SubscriptionTier.None) return;
            LastBlockReason = BlockReason.None;
            // A store subscription supersedes a promo code, unless that promo is
            // still active with a higher tier.
            if (string.IsNullOrEmpty(Current.ActivePromoCode) || !Current.IsActive || Current.Tier <= tier)
            {
                Current.Tier = tier;
                // Store tiers carry no expiry or code, so RefreshAsync never re-checks them.
                Current.ExpiryDate = null;
                Current.ActivePromoCode = null;
            }
            SaveCached();
        }

        // Maps a store product id to the tier it grants.
        private static SubscriptionTier TierOf(string productId) => productId switch
        {
            BasicMonthly or BasicYearly       => SubscriptionTier.Basic,
            AdvancedMonthly or AdvancedYearly => SubscriptionTier.Advanced,
            _ => SubscriptionTier.None
        };
    }
}
