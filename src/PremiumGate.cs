using DynamoDB;
using UnityEngine;

// Premium courses and features: who may use them.
// A premium course code starts with "p" (trimmed, any case), as the course list's premium filter reads it.
// The subscription state is the one ddbManager loaded from the server (GetPremium).
public static class PremiumGate
{
    public static bool IsPremiumCode(string code)
    {
        return !string.IsNullOrEmpty(code) && code.Trim().ToLowerInvariant().StartsWith("p");
    }

    /// <summary>The server answered and the subscription is active.</summary>
    public static bool SubscriberActive
    {
        get
        {
            ddbManager ddb = ddbManager.Instance;
            return ddb != null && ddb.premiumLoaded && ddb.premiumActive;
        }
    }

    /// <summary>The subscription state was answered by the server (either way).</summary>
    public static bool SubscriptionStatusKnown
    {
        get
        {
            ddbManager ddb = ddbManager.Instance;
            return ddb != null && ddb.premiumLoaded;
        }
    }

    /// <summary>
    /// 미구매 맵: a premium course without an active subscription, or a course whose card says it is not
    /// bought or its licence has run out. A code with no card is locked unless ddbManager's licence list holds a
    /// licence for it that has not run out.
    /// </summary>
    public static bool IsLocked(string code)
    {
        if (string.IsNullOrEmpty(code)) return false;
        if (IsPremiumCode(code) && !SubscriberActive) return true;
        foreach (fieldInfo card in Object.FindObjectsByType<fieldInfo>(FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            if (card == null || string.IsNullOrEmpty(card.No) || !string.Equals(card.No.Trim(), code.Trim(), System.StringComparison.OrdinalIgnoreCase)) continue;
            return !card.bought || card.expired;
        }
        ddbManager ddb = ddbManager.Instance;
        string limit;
        return ddb == null || !ddb.PremiumLicense(code.Trim(), out limit)
            || ddbManager.IsLicenseExpired(string.IsNullOrEmpty(ddb.nowTime) ? System.DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss") : ddb.nowTime, limit);
    }

    /// <summary>A locked course was asked for: premium courses get the subscribe prompt, others a log line.</summary>
    public static void NotifyLockedAttempt(string code)
    {
        Debug.LogWarning("[PremiumGate] 잠긴 맵 요청: " + code);
        if (IsPremiumCode(code) && !SubscriberActive)
        {
            PremiumSubscribePrompt.Open();
        }
    }
}
