using System.Text.Json.Serialization;

namespace MelreVan.Subscription;

/// <summary>
/// Tiers are declared from lowest to highest, so ordinal comparisons follow access level.
/// </summary>
public enum SubscriptionTier
{
    None,
    Basic,
    Advanced
}

/// <summary>
/// Gated capabilities.
/// </summary>
public enum Feature
{
    Studio,
    Builder,
    Guides,
    Lessons,
    Joystick,
    Stories
}

/// <summary>
/// Why the paywall is up.
/// </summary>
public enum BlockReason
{
    /// <summary>
    /// None means access is not blocked; every other value is a reason to show the paywall.
    /// </summary>
    None,
    /// <summary>Device clock jumped backward.</summary>
    ClockTampered,
    /// <summary>Offline grace window elapsed without a successful check-in.</summary>
    OfflineGraceExpired,
    /// <summary>Trial / promo period elapsed.</summary>
    PromoExpired,
    /// <summary>Signed in, but no active subscription.</summary>
    NoSubscription
}
