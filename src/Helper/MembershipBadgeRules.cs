namespace ObroLio.Resources.Helper;

/// <summary>
/// VIP / family badge visibility from account fields.
/// </summary>
public static class MembershipBadgeRules
{
    /// <summary>
    /// At most one badge applies: both need isVip == 1, and family == 0 and family &gt; 0 exclude
    /// each other. A negative family shows none.
    /// </summary>
    public static bool ShouldShowBadge(int isVip, int family) =>
        ShouldShowVipBadge(isVip, family) || ShouldShowFamilyBadge(isVip, family);

    /// <summary>Yellow VIP badge: VIP active but not on a family plan (family = 0).</summary>
    public static bool ShouldShowVipBadge(int isVip, int family) => isVip == 1 && family == 0;

    /// <summary>Green family badge: VIP with a family id (family &gt; 0).</summary>
    public static bool ShouldShowFamilyBadge(int isVip, int family) => isVip == 1 && family > 0;
}
