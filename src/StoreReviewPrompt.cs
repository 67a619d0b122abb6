using UnityEngine;

// Asks for a store review once, after the player has had enough good moments in play
// (a counted range shot, approach, hole or duel). The count and the "asked" mark are kept in PlayerPrefs.
public static class StoreReviewPrompt
{
    private const string PrefCount = "StoreReview_Moments";
    private const string PrefAsked = "StoreReview_Asked";
    public const int MomentsBeforeAsk = 20;

    public static bool Asked { get { return PlayerPrefs.GetInt(PrefAsked, 0) == 1; } }

    public static void OnRangeShot(string gameMode, string gameResult) { Moment(); }
    public static void OnApproachShot(string status, string approach) { Moment(); }
    public static void OnHoleResult(string gameResult) { Moment(); }
    public static void OnDuelPoint() { Moment(); }

    private static void Moment()
    {
        if (Asked) return;
        int n = PlayerPrefs.GetInt(PrefCount, 0) + 1;
        PlayerPrefs.SetInt(PrefCount, n);
        if (n >= MomentsBeforeAsk)
        {
            PlayerPrefs.SetInt(PrefAsked, 1);
            Debug.Log("[StoreReviewPrompt] 리뷰 요청 (" + n + " moments)");
        }
        PlayerPrefs.Save();
    }
}
