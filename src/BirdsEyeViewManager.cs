/*
 * Stores per-hole replay shots parsed from CSV text and picks a club and a swing value for a given
 * distance. ReadJson_ReplayData fills ReplayInfoList with one entry per row, in row order.
 * GetHitCount and GetHitReplay read that list back by list position, not by the Hole column. Both
 * computeSwingClub overloads share the same distance bands and read the global PlayMaker int
 * mainScore; the overload that takes a TouchNotice also writes a localized club label into it.
 * computeSwingvalue uses its own bands, linear off the green and stepped on it, and Awake
 * publishes the component through the static instance.
 */
using System.Collections.Generic;
using UnityEngine;

public class BirdsEyeViewManager : MonoBehaviour
{
    /// <summary>
    /// Assigned in Awake; if several of these components wake, the last one to run is the one
    /// stored here.
    /// </summary>
    public static BirdsEyeViewManager instance;
    [SerializeField]
    private List<Dictionary<string, object>> list;
    [SerializeField]
    public List<replayinfo> ReplayInfoList;
    [SerializeField]
    public GameObject[] noticePoint;

    public const float GREEN_MAX_DIST = 80f;  //  그린에서 퍼터에 넘길 수 있는 최대 값 (피칭 웨지에서 퍼터로 넘기기 전에 보이는 공 말풍선 노티폰을 보여주기 위함)

    #region 리플레이 데이터 구조체
    /// <summary>
    /// One hole's replay: up to five shots, each a club name and a speed. A shot whose club cell
    /// was empty keeps the defaults, a null club and zero speed, and GetHitCount reads a null
    /// fourth or fifth club as no shot.
    /// </summary>
    [System.Serializable]
    public struct replayinfo
    {
        public int Hole;
        public float Hit1_Speed;
        public string Hit1_Club;
        public float Hit2_Speed;
        public string Hit2_Club;
        public float Hit3_Speed;
        public string Hit3_Club;
        public float Hit4_Speed;
        public string Hit4_Club;
        public float Hit5_Speed;
        public string Hit5_Club;
    }

    #endregion
    public void Awake()
    {
        instance = this;
    }

    /// <summary>
    /// csv 데이터를 읽어서 저장하는 함수입니다.
    /// </summary>
    public void ReadJson_ReplayData(string text)
    {
        // The list is rebuilt from scratch, so a second call drops the earlier data instead of
        // appending to it.
        ReplayInfoList = new List<replayinfo>();

        list = CSVReader.Read(text);

        foreach (Dictionary<string, object> data in list)
        {

            // The Hole cell must hold a boxed int, because the unboxing cast throws
            // InvalidCastException for any other type; a missing column throws
            // KeyNotFoundException.
            replayinfo replay = new replayinfo
            {
                Hole = (int)data["Hole"],
            };

            // A shot is copied only when its club text is non-empty, and its speed cell must then
            // also be a boxed int, which widens to float on assignment. Example: an empty
            // Hit4_Club leaves Hit4_Club null and Hit4_Speed 0.
            if ((string)data["Hit1_Club"] != "")
            {
                replay.Hit1_Club = (string)data["Hit1_Club"];
                replay.Hit1_Speed = (int)data["Hit1_Speed"];

            }
            if ((string)data["Hit2_Club"] != "")
            {
                replay.Hit2_Club = (string)data["Hit2_Club"];

                replay.Hit2_Speed = (int)data["Hit2_Speed"];
            }
            if ((string)data["Hit3_Club"] != "")
            {
                replay.Hit3_Club = (string)data["Hit3_Club"];

                replay.Hit3_Speed = (int)data["Hit3_Speed"];
            }
            if ((string)data["Hit4_Club"] != "")
            {
                replay.Hit4_Club = (string)data["Hit4_Club"];

                replay.Hit4_Speed = (int)data["Hit4_Speed"];
            }
            if ((string)data["Hit5_Club"] != "")
            {
                replay.Hit5_Club = (string)data["Hit5_Club"];

                replay.Hit5_Speed = (int)data["Hit5_Speed"];
            }

            ReplayInfoList.Add(replay);
        }
    }

    /// <summary>
    /// Counts the shots for the hole at list index hallNumber by looking only at the fourth and
    /// fifth clubs. No fourth club gives 3, a fourth club but no fifth gives 4, and otherwise the
    /// result is 5. The result is never below 3, even when earlier clubs are empty. An index
    /// outside the list throws ArgumentOutOfRangeException.
    /// </summary>
    public int GetHitCount(int hallNumber)
    {
        if (string.IsNullOrEmpty(ReplayInfoList[hallNumber].Hit4_Club))
        {
            return 3;
        }
        else if (string.IsNullOrEmpty(ReplayInfoList[hallNumber].Hit5_Club))
        {
            return 4;
        }

        return 5;
    }

    /// <summary>
    /// Copies the club and speed of shot number hit (1 to 5) for the hole at list index hole into
    /// the ref arguments. If that entry can't be read, a null list included, the catch returns at
    /// once and both arguments keep the caller's values. A hit outside 1 to 5 matches no case and
    /// also leaves them unchanged.
    /// </summary>
    public void GetHitReplay(int hole, int hit, ref string club, ref float vel)
    {
        replayinfo replay;

        try
        {
            replay = ReplayInfoList[hole];
        }
        catch
        {
            return;
        }

        switch (hit)
        {
            case 1:
                club = replay.Hit1_Club;
                vel = replay.Hit1_Speed;
                break;
            case 2:
                club = replay.Hit2_Club;
                vel = replay.Hit2_Speed;
                break;
            case 3:
                club = replay.Hit3_Club;
                vel = replay.Hit3_Speed;
                break;
            case 4:
                club = replay.Hit4_Club;
                vel = replay.Hit4_Speed;
                break;
            case 5:
                club = replay.Hit5_Club;
                vel = replay.Hit5_Speed;
                break;
        }
    }

    /// <summary>
    /// Off the green, each band starts from its own base and subtracts 0.33 for every unit short of
    /// the band's upper bound; for example, 190 gives 90 - 10 × 0.33 = 86.7. On the green, the
    /// value comes from a step table running from 2.5 up to 7.
    /// </summary>
    public float computeSwingvalue(float distance, bool green)
    {
        if(!green)
        {
            if (distance > 200)
            {
                // Beyond 260 the value is fixed at 100. From 200 to 260 it is measured from 230,
                // so 210 gives 100 - 20 × 0.33 = 93.4.
                if (distance > 260)
                    return 100f;
                else
                    return 100f - (230 - distance) * 0.33f;
            }
            else if (distance > 180 && distance < 200)
            {
                return 90f - (200 - distance) * 0.33f;
            }
            else if (distance > 160 && distance < 180)
            {
                return 79f - (180 - distance) * 0.33f;
            }
            else if (distance > 150 && distance < 160)
            {
                return 59.5f - (160 - distance) * 0.33f;
            }
            else if (distance > 140 && distance < 150)
            {
                return 62.5f - (150 - distance) * 0.33f;
            }
            else if (distance > 130 && distance < 140)
            {
                return 60.8f - (140 - distance) * 0.33f;
            }
            else if (distance > 120 && distance < 130)
            {
                return 58f - (130 - distance) * 0.33f;
            }
            else if (distance > 110 && distance < 120)
            {
                return 57.9f - (120 - distance) * 0.33f;
            }
            else if (distance > 95 && distance < 110)
            {
                return 56.5f - (110 - distance) * 0.33f;
            }
            else
            {
                // Catches every off-green distance not matched above, short shots included; 80
                // gives 54 - 30 × 0.33 = 44.1.
                return 54f - (110 - distance) * 0.33f;
            }
        }

        else
        {
            // Thresholds are strict greater-than tests checked from largest down, so 7 lands in
            // the over-6 step and returns 5. Any distance of 2 or less, zero and negatives
            // included, returns 2.5.
            if (distance > 10)
                return 7f;
            else if (distance > 8)
                return 6f;
            else if (distance > 6)
                return 5f;
            else if (distance > 5)
                return 4.5f;
            else if (distance > 4)
                return 4f;
            else if (distance > 3)
                return 3.5f;
            else if (distance > 2)
                return 3f;
            else
                return 2.5f;
        }

    }

    /// <summary>
    /// Off the green, distances above 180 give DRIVER when mainScore is 0 and WOOD2 otherwise, then
    /// irons 3 through 9 by bands, and anything left falls to PW. On the green the result is always
    /// PUTTER.
    /// </summary>
    public string computeSwingClub(float distance, bool Green)
    {
        bool drive = false;

        // A green distance over GREEN_MAX_DIST (80) is treated as off the green, so a green shot
        // of 100 returns IRON9 rather than PUTTER.
        if(Green && distance > GREEN_MAX_DIST)
        {
            Green = false;
        }

        // The global PlayMaker int mainScore is read by name on every call, and only a value of
        // exactly 0 allows the driver for long shots.
        if(PlayMakerGlobals.Instance.Variables.FindFsmInt("mainScore").Value == 0)
        {
            drive = true;
        }

        if (!Green)
        {
            // Bands are tested in order, so 145 fails the IRON3 and IRON4 ranges and returns
            // IRON5.
            if (drive && distance > 180)
                return "DRIVER";
            else if (distance > 180)
                return "WOOD2";
            else if (distance > 160 && distance < 180)
                return "IRON3";
            else if (distance > 150 && distance < 160)
                return "IRON4";
            else if (distance > 140 && distance < 150)
                return "IRON5";
            else if (distance > 130 && distance < 140)
                return "IRON6";
            else if (distance > 120 && distance < 130)
                return "IRON7";
            else if (distance > 110 && distance < 120)
                return "IRON8";
            else if (distance > 95 && distance < 110)
                return "IRON9";
            else
                return "PW";
        }

        else
        {
            return "PUTTER";
        }
    }

    //  리플레이 노티폰에서 예상 클럽을 구하는 함수
    public string computeSwingClub(float distance, bool Green, TouchNotice notice)
    {
        bool drive = false;

        if (Green && distance > GREEN_MAX_DIST)
        {
            Green = false;
        }

        if (PlayMakerGlobals.Instance.Variables.FindFsmInt("mainScore").Value == 0)
        {
            drive = true;
        }

        // Only Korean, English and Japanese are handled. For any other language string, no case
        // matches, notice is left unchanged and the method returns null.
        switch (Lean.Localization.LeanLocalization.currentLanguage)
        {
            case "Korean":
                if (!Green)
                {
                    if (drive && distance > 180)
                    {
                        notice.clubNow = "드라이버";
                        return "DRIVER";
                    }
                    else if (distance > 180)
                    {
                        notice.clubNow = "우드";
                        return "WOOD2";
                    }
                    else if (distance > 160 && distance < 180)
                    {
                        notice.clubNow = "3번 아이언";
                        return "IRON3";
                    }
                    else if (distance > 150 && distance < 160)
                    {
                        notice.clubNow = "4번 아이언";
                        return "IRON4";
                    }
                    else if (distance > 140 && distance < 150)
                    {
                        notice.clubNow = "5번 아이언";
                        return "IRON5";
                    }
                    else if (distance > 130 && distance < 140)
                    {
                        notice.clubNow = "6번 아이언";
                        return "IRON6";
                    }
                    else if (distance > 120 && distance < 130)
                    {
                        notice.clubNow = "7번 아이언";
                        return "IRON7";
                    }
                    else if (distance > 110 && distance < 120)
                    {
                        notice.clubNow = "8번 아이언";
                        return "IRON8";
                    }
                    else if (distance > 95 && distance < 110)
                    {
                        notice.clubNow = "9번 아이언";
                        return "IRON9";
                    }
                    else
                    {
                        notice.clubNow = "피칭 웨지";
                        return "PW";
                    }
                }

                else
                {
                    notice.clubNow = "퍼터";
                    return "PUTTER";
                }

            case "English":
                if (!Green)
                {
                    if (drive && distance > 180)
                    {
                        notice.clubNow = "Driver";
                        return "DRIVER";
                    }
                    else if (distance > 180)
                    {
                        notice.clubNow = "Wood 2";
                        return "WOOD2";
                    }
                    else if (distance > 160 && distance < 180)
                    {
                        notice.clubNow = "3 Iron";
                        return "IRON3";
                    }
                    else if (distance > 150 && distance < 160)
                    {
                        notice.clubNow = "4 Iron";
                        return "IRON4";
                    }
                    else if (distance > 140 && distance < 150)
                    {
                        notice.clubNow = "5 Iron";
                        return "IRON5";
                    }
                    else if (distance > 130 && distance < 140)
                    {
                        notice.clubNow = "6 Iron";
                        return "IRON6";
                    }
                    else if (distance > 120 && distance < 130)
                    {
                        notice.clubNow = "7 Iron";
                        return "IRON7";
                    }
                    else if (distance > 110 && distance < 120)
                    {
                        notice.clubNow = "8 Iron";
                        return "IRON8";
                    }
                    else if (distance > 95 && distance < 110)
                    {
                        notice.clubNow = "9 Iron";
                        return "IRON9";
                    }
                    else
                    {
                        notice.clubNow = "Pitching Wedge";
                        return "PW";
                    }
                }

                else
                {
                    notice.clubNow = "Putter";
                    return "PUTTER";
                }

            case "Japanese":
                if (!Green)
                {
                    if (drive && distance > 180)
                    {
                        notice.clubNow = "ドライバー";
                        return "DRIVER";
                    }
                    else if (distance > 180)
                    {
                        notice.clubNow = "ウッド";
                        return "WOOD2";
                    }
                    else if (distance > 160 && distance < 180)
                    {
                        notice.clubNow = "3番アイアン";
                        return "IRON3";
                    }
                    else if (distance > 150 && distance < 160)
                    {
                        notice.clubNow = "4番アイアン";
                        return "IRON4";
                    }
                    else if (distance > 140 && distance < 150)
                    {
                        notice.clubNow = "5番アイアン";
                        return "IRON5";
                    }
                    else if (distance > 130 && distance < 140)
                    {
                        notice.clubNow = "6番アイアン";
                        return "IRON6";
                    }
                    else if (distance > 120 && distance < 130)
                    {
                        notice.clubNow = "7番アイアン";
                        return "IRON7";
                    }
                    else if (distance > 110 && distance < 120)
                    {
                        notice.clubNow = "8番アイアン";
                        return "IRON8";
                    }
                    else if (distance > 95 && distance < 110)
                    {
                        notice.clubNow = "9番アイアン";
                        return "IRON9";
                    }
                    else
                    {
                        notice.clubNow = "ピッチングウェッジ";
                        return "PW";
                    }
                }

                else
                {
                    notice.clubNow = "パター";
                    return "PUTTER";
                }

        }
        return null;
        
    }
}
