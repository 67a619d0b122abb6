/*
 * Opens purchase pages in the browser and reroutes purchase buttons built with PlayMaker state
 * machines. openLink opens most links directly but hands one shop host to goSite, which picks the
 * Korean, Japanese or default link from the current localization language. After the first scene
 * loads, a static hook finds the UIManager buttons and points their "Check TV" transitions at the
 * "Go Site" state.
 */
using UnityEngine;
using HutongGames.PlayMaker;

public class hyperLink : MonoBehaviour
{
    public Lean.Localization.LeanLocalization LeanLanguage;
    public string krLink = "https://shop.example/buy_kr";
    public string enLink = "https://shop.example/buy";
    public string jpLink = "https://shop.example/buy_jp";

    public void openLink(string link)
    {
        // The match is a case-insensitive substring search anywhere in the link. A null or empty
        // link skips it and goes straight to OpenURL.
        if (!string.IsNullOrEmpty(link) && link.IndexOf("kshop.co.kr", System.StringComparison.OrdinalIgnoreCase) >= 0)
        {
            goSite();
            return;
        }
        Application.OpenURL(link);
    }

    // 구매 흐름에서 TV 확인 단계를 건너뛰고 사이트로 바로 이동
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
    private static void SkipTvCheckForBuy()
    {
        // Runs once after the first scene loads. If no object named UIManager exists then, nothing
        // is rerouted.
        GameObject ui = GameObject.Find("UIManager");
        if (ui == null) return;

        // 1) 클럽 미보유 팝업 → "네"
        RouteToGoSite(ui.transform.Find("Popup/NoClub/NoClubMessage/Button (Yes)"));

        // 2) 슬롯 화면의 구매 버튼
        Transform game = ui.transform.Find("Game/MainMenuUI");
        if (game == null) return;
        // Only the first child named MapSelect is handled, and the break stops the search there.
        foreach (Transform child in game)
        {
            if (child.name != "MapSelect") continue;
            RouteToGoSite(child.Find("ClubPurchase/PurchaseBtn"));
            break;
        }
    }

    static void RouteToGoSite(Transform t)
    {
        if (t == null) return;
        try
        {
            var fsms = t.GetComponents<PlayMakerFSM>();
            foreach (var fsm in fsms)
            {
                // Only state machines without an FsmTemplate that contain both named states are
                // changed.
                if (fsm == null || fsm.FsmTemplate != null) continue;
                FsmState checkTV = fsm.Fsm.GetState("Check TV");
                FsmState goSite = fsm.Fsm.GetState("Go Site");
                if (checkTV == null || goSite == null) continue;
                foreach (var tr in checkTV.Transitions)
                {
                    if (tr.ToState == "Open KT")
                    {
                        // Both the target name and the state reference are set, so the transition
                        // resolves to the Go Site state object.
                        tr.ToState = "Go Site";
                        tr.ToFsmState = goSite;
                    }
                }
            }
        }
        catch (System.Exception e)
        {
            // An exception ends the loop, so any state machines on this transform that come after
            // the failing one stay unchanged.
            Debug.LogWarning("[hyperLink] 구매 TV 갈래 돌리기 실패: " + e.Message);
        }
    }

    public void goSite()
    {
        // Uses the assigned component's language when there is one, otherwise the static current
        // language.
        string lang = LeanLanguage != null ? LeanLanguage.GetCurrentLanguage() : Lean.Localization.LeanLocalization.CurrentLanguage;
        // Exact string match, so any other value, including null, opens enLink.
        if (lang == "Korean")
        {
            Application.OpenURL(krLink);
        }
        else if (lang == "Japanese")
        {
            Application.OpenURL(jpLink);
        }
        else
        {
            Application.OpenURL(enLink);
        }
    }
}
