namespace MelreVan.Subscription
{
    /// <summary>The current subscription: tier, optional expiry and the promo code behind it.</summary>
    public sealed class SubscriptionInfo
    {
        public SubscriptionTier Tier { get; set; }
        /// <summary>
        /// Null means no expiry; the comparison uses the device clock.
        /// </summary>
        public DateTime? ExpiryDate { get; set; }
        public string? ActivePromoCode { get; set; }

        /// <summary>Any tier, with no expiry or an expiry still in the future.</summary>
        public bool IsActive =>
            Tier != SubscriptionTier.None
            && (ExpiryDate is null || ExpiryDate.Value > DateTime.UtcNow);

        /// <summary>
        /// Relies on the numeric order of SubscriptionTier values.
        /// </summary>
        public bool IsBasicOrHigher => IsActive && Tier >= SubscriptionTier.Basic;

        public bool IsAdvanced => IsActive && Tier == SubscriptionTier.Advanced;

        /// <summary>
        /// Inactive wins over the stored tier.
        /// </summary>
        public string TierName =>
            !IsActive ? "بدون اشتراك"
            : Tier == SubscriptionTier.Advanced ? "متقدم"
            : "أساسي";
    }
}
