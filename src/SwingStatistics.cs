/*
 * Loads per-day swing statistics for roughly the last four weeks, either from the Firebase
 * Realtime Database or from an HTTP calendar service, into parallel public arrays indexed by day
 * slot, with index counting the filled slots. After each load, a week routine reduces the days
 * inside a seven-day window into per-slot text arrays, swing-weighted averages, a spread of
 * day-average distances and the most frequent ball-direction bucket. The fetch methods reset
 * doesGet and the callbacks set it once the arrays and week figures are ready, so readers poll
 * that flag. Awake must run first because it builds weekDates, which the default week routine
 * matches day keys against.
 */
using UnityEngine;
using UnityEngine.Networking;
using Firebase.Database;
using Firebase.Auth;
using Firebase.Extensions;
using System.Collections;
using System.Collections.Generic;
using System;
using Newtonsoft.Json;



public class SwingStatistics : MonoBehaviour
{
    /// <summary>
    /// Shape of a calendar response with an ID and day entries carrying the basic record;
    /// JsonUtility maps by field name, so these names must match the JSON keys exactly.
    /// </summary>
    [Serializable]
    public class clubCalenderInfo
    {
        public string ID;
        public calenderDate[] Calendar;
    }
    /// <summary>
    /// Response shape parsed by GetCalenderFromServer and GetCalenderFromServer2; each entry
    /// carries the extended per-day record with face, path, address and impact.
    /// </summary>
    [Serializable]
    public class clubCalenderInfo2
    {
        public string ID;
        public calenderDate2[] Calendar;
    }
    /// <summary>
    /// Response shape parsed by GetCalenderFromServer3 and GetAllClubCalendar; TotalSwingCount is
    /// parsed, but the loops here read only Calendar.
    /// </summary>
    [Serializable]
    public class clubCalenderInfo3
    {
        public calenderDate2[] Calendar;
        public int TotalSwingCount;
    }
    /// <summary>
    /// Date is expected as yyyy-MM-dd; callers drop its first two characters to get the yy-MM-dd
    /// form used in date and weekDates.
    /// </summary>
    [Serializable]
    public struct calenderDate
    {
        public string Date;

        public clubRecord Data;
    }
    [Serializable]
    public struct calenderDate2
    {
        public string Date;

        public clubRecord2 Data;
    }
    [Serializable]
    public struct clubRecord
    {
        public string GameClub;
        public float Speed;
        public float Distance;
        public float Accuracy;
        public int SwingCount;
    }
    /// <summary>
    /// Per-day averages; the fetch callbacks multiply each one by SwingCount to rebuild the day
    /// totals kept in the string arrays.
    /// </summary>
    [Serializable]
    public struct clubRecord2
    {
        public string GameClub;
        public float Speed;
        public float Distance;
        public float Accuracy;
        public float Face;
        public float Path;
        public float Address;
        public float Impact;
        public int SwingCount;
    }
    /// <summary>
    /// Each fetch sets this to false at its start, and the success path of the callback sets it to
    /// true once the arrays and week figures are filled; on an error it stays false.
    /// </summary>
    public bool doesGet = false;
    /// <summary>
    /// Short day keys in yy-MM-dd form, for example yyyy-MM-dd with the first two year digits
    /// removed; slot k lines up with slot k of every other per-day array, up to index.
    /// </summary>
    public string[] date = new string[30];
    /// <summary>
    /// Full yyyy-MM-dd keys, kept because the week routines run DateTime.Parse on them to decide
    /// which days fall in the window.
    /// </summary>
    public string[] fullDate = new string[30];
    /// <summary>
    /// Day totals held as text: from the database they are stored totals, and from the calendar
    /// service they are average times swing count, formatted with two decimals.
    /// </summary>
    public string[] distance = new string[30];
    public string[] speed = new string[30];
    public string[] face = new string[30];
    public string[] path = new string[30];
    public string[] address = new string[30];
    public string[] impact = new string[30];
    public string[] smashFactor = new string[30];
    /// <summary>
    /// straight and swingDriver are filled only by the database path and feed its accuracy, speed
    /// and distance averages.
    /// </summary>
    public string[] straight = new string[30];
    public string[] swingDriver = new string[30];
    public string[] swing = new string[30];
    /// <summary>
    /// All-club day keys and swing counts filled by GetAllClubCalendar; allClubLen counts the valid
    /// entries, and the loop stops at 400 entries.
    /// </summary>
    public string[] allClubDate = new string[400];
    public string[] allClubSwing = new string[400];

    public int allClubLen = 0;

    /// <summary>
    /// Per-day averages, either read directly from the calendar service or divided out of the
    /// database totals.
    /// </summary>
    public float[] accuracyAvg = new float[30];
    public float[] speedAvg = new float[30];
    public float[] distanceAvg = new float[30];

    public float[] faceAvg = new float[30];
    public float[] pathAvg = new float[30];
    public float[] addressAvg = new float[30];
    public float[] impactAvg = new float[30];
    public float[] smashfactorAvg = new float[30];
    /// <summary>
    /// Seven-slot week arrays aligned with weekDates, where slot 0 is six days ago and slot 6 is
    /// today; a slot stays "0" when no stored day matches it.
    /// </summary>
    public string[] weekSwings = new string[7];
    public string[] weekAccuracyAvg = new string[7];
    public string[] weekspeedAvg = new string[7];
    public string[] weekdistanceAvg = new string[7];
    public string[] weekfaceAvg = new string[7];
    public string[] weekpathAvg = new string[7];
    public string[] weekaddressAvg = new string[7];
    public string[] weekimpactAvg = new string[7];
    public string[] weeksmashFactorAvg = new string[7];
    public string[] weekDates = new string[7];

    /// <summary>
    /// Largest single-day swing count found among the days counted for the current window.
    /// </summary>
    public int highstWeekSwing = 0;

    /// <summary>
    /// Awake sets this to 10000; the week routines only ever change it to 0, when the first
    /// in-window day has at most six stored days from it to the end.
    /// </summary>
    public int lowestWeekSwing = 10000;
    public float highstWeekDistance = 0;
    /// <summary>
    /// Scratch date string rebuilt for every slot by the week-offset overload of
    /// CalculateWeekTotalData2.
    /// </summary>
    private string tempWeekDate;
    public float avgWeekSwing = 0;
    public float avgWeekAccuracy = 0;
    public float avgWeekSpeed = 0;
    public float avgWeekDistance = 0;
    /// <summary>
    /// Population standard deviation of the day-average distances around avgWeekDistance, computed
    /// in CalculateWeekTotalData2.
    /// </summary>
    public float weekDistanceStandardDeviation;
    public float avgWeekFace = 0;
    public float avgWeekPath = 0;
    public float avgWeekAddress = 0;
    public float avgWeekImpact = 0;
    public float avgWeekSmashFactor = 0;

    /// <summary>
    /// Set only by CalculateWeekTotalData, as the largest day distance total in the window.
    /// </summary>
    public float maxWeekDistance = 0;
    public string tempAddress="";
    public string tempCalender="";

    public float avgDayAccuracy = 0;
    public float avgDaySpeed = 0;
    public float avgDayDistance = 0;

    /// <summary>
    /// Appended as the last path segment of the Calendar4 and Calendar6 requests, so it must be set
    /// before GetCalenderFromServer2 or GetCalenderFromServer3 is called.
    /// </summary>
    public string club = "1";
    /// <summary>
    /// Its uid selects the user for the database query and for "my" calendar requests, and its
    /// length gates every calendar fetch.
    /// </summary>
    public FbManager fbManager_;
    FirebaseAuth auth;
    /// <summary>
    /// Number of filled day slots; each fetch resets it to 0, and every per-day loop below uses it
    /// as its bound.
    /// </summary>
    public int index = 0;
    public float dbSmashFactor;
    /// <summary>
    /// Wrapper around name and uid pairs; JsonUtility cannot parse a bare top-level array, so the
    /// list sits in a field.
    /// </summary>
    [Serializable]
    public class studentList
    {
        public studentInfo[] students;
    }
    public struct studentInfo
    {
        public string name;
        public string uid;
    }


    /// <summary>
    /// Firebase setup sits in a try block so that a missing native library only logs a warning; the
    /// week figures are reset and weekDates is built either way.
    /// </summary>
    void Awake()
    {
        try
        {
            auth = FirebaseAuth.DefaultInstance;
            // The default app must get its database URL before the first
            // FirebaseDatabase.DefaultInstance call, which GetStatisticsFromServer makes.
            Firebase.FirebaseApp.DefaultInstance.Options.DatabaseUrl = new Uri("https://stats-db.example/");
        }
        catch (Exception ex)
        {
            Debug.LogWarning("[SwingStatistics] Firebase 초기화 건너뜀(네이티브 미로드): " + ex.Message);
        }

        highstWeekSwing = 0;
        lowestWeekSwing = 10000;
        avgWeekSwing = 0;
        avgWeekAccuracy = 0;
        avgWeekSpeed = 0;
        avgWeekDistance = 0;
        avgDayAccuracy = 0;
        avgDaySpeed = 0;
        avgDayDistance = 0;

        // Slot i holds today plus (i - 6) days in yy-MM-dd form: slot 0 is six days ago and slot 6
        // is today, which matches the seven-day window the week routines use.
        for (int i = 0; i < 7; i++)
        {
            weekDates[i] = DateTime.Now.AddDays(i - 6).ToString("yyyy-MM-dd").Substring(2);
            weekAccuracyAvg[i] = "0";
            weekspeedAvg[i] = "0";
            weekdistanceAvg[i] = "0";
        }
    }


    /// <summary>
    /// Set only by the calendar callbacks; nothing in this class sets either flag back to false, so
    /// a caller has to clear them before reusing them.
    /// </summary>
    public bool calenderFailed = false;
    public bool calenderSuccess = false;
    /// <summary>
    /// totalSwingCount sums all-club swings whose dates fall in weekDates, and totalWeekSwing sums
    /// the loaded per-day swings on those dates; both are set by CalculateWeekTotalData2.
    /// </summary>
    public int totalSwingCount = 0;
    public int totalWeekSwing = 0;
    public void Start()
    {
    }
    /// <summary>
    /// Reads the user's statistics children ordered by key, starting at the date 28 days back,
    /// fills the per-day arrays, derives averages, then runs CalculateWeekTotalData.
    /// </summary>
    public void GetStatisticsFromServer()
    {
        doesGet = false;
        index = 0;
        // The keys are yyyy-MM-dd strings, so ordering by key is chronological and StartAt on a
        // date string keeps only days on or after that date.
        FirebaseDatabase.DefaultInstance.RootReference.Child("users").Child(fbManager_.uid).Child("statistics").OrderByKey().StartAt(DateTime.Now.AddDays(-28).ToString("yyyy-MM-dd")).GetValueAsync().ContinueWithOnMainThread(task =>
        {
            if (task.IsCompleted)
            {
                DataSnapshot snapshot = task.Result;

                if (snapshot == null)
                {
                    Debug.Log("No statistics data.");
                }
                foreach (var snap in snapshot.Children)
                {
                    // Only keys of the yyyy-MM-dd length reach 8 characters after trimming; any
                    // other key is skipped without advancing index, so its slot is overwritten by
                    // the next day.
                    date[index] = snap.Key.Substring(2);
                    if (date[index].Length == 8)
                    {
                        fullDate[index] = snap.Key;
                        var values = snap.Value;
                        // The snapshot value is a nested object; serializing it and reading it
                        // back as a string dictionary gives each stored number as text, which the
                        // loop below matches by key.
                        var json = JsonConvert.SerializeObject(values);
                        var keyValuePairs = JsonConvert.DeserializeObject<System.Collections.Generic.Dictionary<string, string>>(json);
                        foreach (var kvp in keyValuePairs)
                        {
                            if (kvp.Key.Equals("distanceTotal"))
                            {
                                distance[index] = kvp.Value;
                            }
                            if (kvp.Key.Equals("speedTotal"))
                            {
                                speed[index] = kvp.Value;
                            }
                            if (kvp.Key.Equals("straightNum"))
                            {
                                straight[index] = kvp.Value;
                            }
                            if (kvp.Key.Equals("swingDriverNum"))
                            {
                                swingDriver[index] = kvp.Value;
                            }
                            if (kvp.Key.Equals("swingNum"))
                            {
                                swing[index] = kvp.Value;
                            }
                        }
                        index++;
                    }
                }
                // Accuracy is straight hits over all swings, while speed and distance are divided
                // by driver swings; for example, a speedTotal of 900 with 10 driver swings gives
                // 90.
                for (int j = 0; j < index; j++)
                {
                    accuracyAvg[j] = float.Parse(straight[j]) / float.Parse((swing[j]));
                    speedAvg[j] = float.Parse(speed[j]) / float.Parse(swingDriver[j]);
                    distanceAvg[j] = float.Parse(distance[j]) / float.Parse(swingDriver[j]);
                }
                // This runs only after every slot up to index is filled, because the week routine
                // reads the arrays and averages in slot order.
                CalculateWeekTotalData();

                doesGet = true;
            }
        });
    }

    /// <summary>
    /// The using declaration disposes the request when the coroutine ends, which is after callback
    /// returns, so the callback has to read downloadHandler.text before it returns.
    /// </summary>
    IEnumerator DownloadCalender(string url, Action<UnityWebRequest> callback)
    {
        using UnityWebRequest response = UnityWebRequest.Get(url);
        yield return response.SendWebRequest();
        callback(response);
    }

    /// <summary>
    /// The literal "my" selects the signed-in user's uid, and any other value is used as the uid
    /// itself; the response replaces the day slots, then CalculateWeekTotalData2 runs.
    /// </summary>
    public void GetCalenderFromServer(string uid)
    {
        doesGet = false;
        index = 0;
        // With a uid of two characters or fewer no request is made, and doesGet stays false.
        if (fbManager_.uid.Length > 2)
        {
            if (uid == "my")
            {
                tempAddress = "https://calendar.example/Calendar3/" + fbManager_.uid + "/" + DateTime.Now.ToString("yyyy-MM-dd") + "/27";
            }
            else
            {
                tempAddress = "https://calendar.example/Calendar3/" + uid + "/" + DateTime.Now.ToString("yyyy-MM-dd") + "/27";
            }

            IEnumerator downloadEnumerator = DownloadCalender(tempAddress, (UnityWebRequest response) =>
            {
                // On a network or HTTP error only calenderFailed is set; the arrays keep their
                // previous contents.
                if (response.isNetworkError || response.isHttpError)
                {
                    //Error 처리
                    calenderFailed = true;
                }
                else
                {
                    calenderSuccess = true;
                    clubCalenderInfo2 json = new clubCalenderInfo2();
                    json = JsonUtility.FromJson<clubCalenderInfo2>(response.downloadHandler.text);

                    for (int i = 0; i < json.Calendar.Length; i++)
                    {
                        // index and i both start at 0 and advance together, so fullDate and date
                        // land in the same slot as the other arrays.
                        fullDate[index] = json.Calendar[i].Date;
                        date[index] = json.Calendar[i].Date.Substring(2);
                        accuracyAvg[i] = json.Calendar[i].Data.Accuracy;
                        speedAvg[i] = json.Calendar[i].Data.Speed;
                        distanceAvg[i] = json.Calendar[i].Data.Distance;

                        faceAvg[i] = json.Calendar[i].Data.Face;
                        pathAvg[i] = json.Calendar[i].Data.Path;
                        addressAvg[i] = json.Calendar[i].Data.Address;
                        impactAvg[i] = json.Calendar[i].Data.Impact;
                        // The smash factor is derived here from the address and impact averages
                        // rather than read from the response.
                        smashfactorAvg[i] = getSmashFactor(addressAvg[i], impactAvg[i]);

                        // Day totals are rebuilt as average times swing count; for example, a
                        // speed average of 85.5 over 10 swings stores "855.00", while the smash
                        // factor uses three decimals.
                        swing[i] = json.Calendar[i].Data.SwingCount.ToString();
                        distance[i] = (distanceAvg[i] * float.Parse(swing[i])).ToString("F2");
                        speed[i] = (speedAvg[i] * float.Parse(swing[i])).ToString("F2");

                        face[i] = (faceAvg[i] * float.Parse(swing[i])).ToString("F2");
                        path[i] = (pathAvg[i] * float.Parse(swing[i])).ToString("F2");
                        address[i] = (addressAvg[i] * float.Parse(swing[i])).ToString("F2");
                        impact[i] = (impactAvg[i] * float.Parse(swing[i])).ToString("F2");
                        smashFactor[i] = (smashfactorAvg[i] * float.Parse(swing[i])).ToString("F3");
                        index++;
                    }
                    CalculateWeekTotalData2();
                    doesGet = true;
                }
            });
            StartCoroutine(downloadEnumerator);
        }
    }

    /// <summary>
    /// Same flow as GetCalenderFromServer, but the request also carries the club segment, and the
    /// date arrays are cleared before they are refilled.
    /// </summary>
    public void GetCalenderFromServer2(string uid)
    {
        doesGet = false;
        index = 0;
        if (fbManager_.uid.Length > 2)
        {
            if (uid == "my")
            {
                tempAddress = "https://calendar.example/Calendar4/" + fbManager_.uid + "/" + DateTime.Now.ToString("yyyy-MM-dd") + "/27/" + club;
            }
            else
            {
                tempAddress = "https://calendar.example/Calendar4/" + uid + "/" + DateTime.Now.ToString("yyyy-MM-dd") + "/27/" + club;
            }

            IEnumerator downloadEnumerator = DownloadCalender(tempAddress, (UnityWebRequest response) =>
            {
                if (response.isNetworkError || response.isHttpError)
                {
                    //Error 처리
                    calenderFailed = true;
                }
                else
                {
                    calenderSuccess = true;
                    clubCalenderInfo2 json = new clubCalenderInfo2();
                    json = JsonUtility.FromJson<clubCalenderInfo2>(response.downloadHandler.text);
                    // Clearing leaves the date slots past the new count null for outside readers;
                    // the numeric and other text arrays keep older values past index.
                    Array.Clear(date, 0, date.Length);
                    Array.Clear(fullDate, 0, fullDate.Length);

                    for (int i = 0; i < json.Calendar.Length; i++)
                    {
                        fullDate[index] = json.Calendar[i].Date;
                        date[index] = json.Calendar[i].Date.Substring(2);
                        accuracyAvg[i] = json.Calendar[i].Data.Accuracy;
                        speedAvg[i] = json.Calendar[i].Data.Speed;
                        distanceAvg[i] = json.Calendar[i].Data.Distance;

                        faceAvg[i] = json.Calendar[i].Data.Face;
                        pathAvg[i] = json.Calendar[i].Data.Path;
                        addressAvg[i] = json.Calendar[i].Data.Address;
                        impactAvg[i] = json.Calendar[i].Data.Impact;
                        smashfactorAvg[i] = getSmashFactor(addressAvg[i], impactAvg[i]);

                        swing[i] = json.Calendar[i].Data.SwingCount.ToString();
                        distance[i] = (distanceAvg[i] * float.Parse(swing[i])).ToString("F2");
                        speed[i] = (speedAvg[i] * float.Parse(swing[i])).ToString("F2");

                        face[i] = (faceAvg[i] * float.Parse(swing[i])).ToString("F2");
                        path[i] = (pathAvg[i] * float.Parse(swing[i])).ToString("F2");
                        address[i] = (addressAvg[i] * float.Parse(swing[i])).ToString("F2");
                        impact[i] = (impactAvg[i] * float.Parse(swing[i])).ToString("F2");
                        smashFactor[i] = (smashfactorAvg[i] * float.Parse(swing[i])).ToString("F3");
                        index++;
                    }
                    CalculateWeekTotalData2();
                    doesGet = true;
                }
            });
            StartCoroutine(downloadEnumerator);
        }
    }
    /// <summary>
    /// Starts the all-club download and the club-specific download together; each callback calls
    /// CalculateWeekTotalData2, so the final totalSwingCount comes from whichever response arrives
    /// last, which can be after doesGet becomes true.
    /// </summary>
    public void GetCalenderFromServer3(string uid)
    {
        doesGet = false;
        index = 0;
        GetAllClubCalendar(uid);
        if (fbManager_.uid.Length > 2)
        {
            if (uid == "my")
            {
                tempAddress = "https://calendar.example/Calendar6/" + fbManager_.uid + "/" + DateTime.Now.ToString("yyyy-MM-dd") + "/27/" + club;
            }
            else
            {
                tempAddress = "https://calendar.example/Calendar6/" + uid + "/" + DateTime.Now.ToString("yyyy-MM-dd") + "/27/" + club;
            }

            IEnumerator downloadEnumerator = DownloadCalender(tempAddress, (UnityWebRequest response) =>
            {
                if (response.isNetworkError || response.isHttpError)
                {
                    //Error 처리
                    calenderFailed = true;
                }
                else
                {
                    calenderSuccess = true;
                    // Parsed with the Calendar6 shape; only Calendar is read, and the slot filling
                    // is the same as in the other calendar methods.
                    clubCalenderInfo3 json = new clubCalenderInfo3();
                    json = JsonUtility.FromJson<clubCalenderInfo3>(response.downloadHandler.text);
                    Array.Clear(date, 0, date.Length);
                    Array.Clear(fullDate, 0, fullDate.Length);

                    for (int i = 0; i < json.Calendar.Length; i++)
                    {
                        fullDate[index] = json.Calendar[i].Date;
                        date[index] = json.Calendar[i].Date.Substring(2);
                        accuracyAvg[i] = json.Calendar[i].Data.Accuracy;
                        speedAvg[i] = json.Calendar[i].Data.Speed;
                        distanceAvg[i] = json.Calendar[i].Data.Distance;

                        faceAvg[i] = json.Calendar[i].Data.Face;
                        pathAvg[i] = json.Calendar[i].Data.Path;
                        addressAvg[i] = json.Calendar[i].Data.Address;
                        impactAvg[i] = json.Calendar[i].Data.Impact;
                        smashfactorAvg[i] = getSmashFactor(addressAvg[i], impactAvg[i]);

                        swing[i] = json.Calendar[i].Data.SwingCount.ToString();
                        distance[i] = (distanceAvg[i] * float.Parse(swing[i])).ToString("F2");
                        speed[i] = (speedAvg[i] * float.Parse(swing[i])).ToString("F2");

                        face[i] = (faceAvg[i] * float.Parse(swing[i])).ToString("F2");
                        path[i] = (pathAvg[i] * float.Parse(swing[i])).ToString("F2");
                        address[i] = (addressAvg[i] * float.Parse(swing[i])).ToString("F2");
                        impact[i] = (impactAvg[i] * float.Parse(swing[i])).ToString("F2");
                        smashFactor[i] = (smashfactorAvg[i] * float.Parse(swing[i])).ToString("F3");
                        index++;
                    }



                    CalculateWeekTotalData2();
                    doesGet = true;
                }
            });
            StartCoroutine(downloadEnumerator);
        }
    }


    /// <summary>
    /// Downloads every day's swing count across all clubs into the allClub arrays, then recomputes
    /// the week figures so that totalSwingCount includes them.
    /// </summary>
    public void GetAllClubCalendar(string uid)
    {
        if (fbManager_.uid.Length > 2)
        {
            // Same uid rule as the other calendar requests, but with no club segment, so the
            // response covers all clubs.
            string tempCalender = uid == "my" ? "https://calendar.example/Calendar3/" + fbManager_.uid + "/" + DateTime.Now.ToString("yyyy-MM-dd") + "/27" : "https://calendar.example/Calendar3/" + uid + "/" + DateTime.Now.ToString("yyyy-MM-dd") + "/27";
            IEnumerator downloadEnumerator = DownloadCalender(tempCalender, (UnityWebRequest response) =>
            {
                if (response.isNetworkError || response.isHttpError)
                {
                    // Errors are ignored here: the allClub arrays and allClubLen keep their
                    // previous values, and no flag is set.
                    return;
                }
                try
                {
                    clubCalenderInfo3 json = JsonUtility.FromJson<clubCalenderInfo3>(response.downloadHandler.text);
                    // allClubLen is reset only after a successful download, so a failed parse in
                    // the catch below can leave it at 0 or at a partial count.
                    allClubLen = 0;
                    if (json != null && json.Calendar != null)
                    {
                        for (int i = 0; i < json.Calendar.Length && allClubLen < allClubDate.Length; i++)
                        {
                            string calDate = json.Calendar[i].Date;
                            // Dates too short for Substring(2) are skipped without using a slot,
                            // which keeps allClubDate packed from slot 0.
                            if (string.IsNullOrEmpty(calDate) || calDate.Length < 2)
                                continue;
                            allClubDate[allClubLen] = calDate.Substring(2);
                            allClubSwing[allClubLen] = json.Calendar[i].Data.SwingCount.ToString();
                            allClubLen++;
                        }
                    }

                    CalculateWeekTotalData2();
                }
                catch (Exception)
                {
                }
            });
            StartCoroutine(downloadEnumerator);
        }
    }
    /// <summary>
    /// Replaces these arrays with fresh empty ones; index, the face, path, address, impact and
    /// smash factor arrays, the all-club data and weekDates keep their values.
    /// </summary>
    public void ClearCalender()
    {
        date = new string[30];
        fullDate = new string[30];
        distance = new string[30];
        speed = new string[30];
        straight = new string[30];
        swingDriver = new string[30];
        swing = new string[30];
        accuracyAvg = new float[30];
        speedAvg = new float[30];
        distanceAvg = new float[30];

        weekSwings = new string[7];
        weekAccuracyAvg = new string[7];
        weekspeedAvg = new string[7];
        weekdistanceAvg = new string[7];

    }
    /// <summary>
    /// Used after the database load. Days are walked in stored order, and the first day later than
    /// seven days ago turns on inclusion for that day and every later slot, so the slots must be in
    /// ascending date order.
    /// </summary>
    public void CalculateWeekTotalData()
    {
        int i = 0;
        bool flag = false;

        int swingTemp = 0;
        float cwAccuracy = 0; float cwSpdTotal = 0;
        float cwDstTotal = 0;
        float cwSwing = 0;
        float cwTempSwing = 0;
        float maxDistance = 0;
        highstWeekSwing = 0;
        for (i = 0; i < index; i++)
        {
            if (!flag)
            {
                // fullDate parses to midnight while Now carries the time of day, so the day
                // exactly seven days back is excluded and six days back is included, matching
                // weekDates.
                if (DateTime.Compare(DateTime.Parse(fullDate[i]), DateTime.Now.AddDays(-7)) >= 1)
                {
                    if (index - i <= 6)
                    {
                        lowestWeekSwing = 0;
                    }
                    flag = true;
                }
            }
            if (flag)
            {

                for (int j = 0; j < 7; j++)
                {
                    if (weekDates[j].Equals(date[i]))
                    {
                        weekAccuracyAvg[j] = accuracyAvg[i].ToString();
                        weekspeedAvg[j] = speedAvg[i].ToString();
                        weekdistanceAvg[j] = distanceAvg[i].ToString();
                        break;
                    }
                }
                // A swing count that is not an integer makes int.Parse throw and ends the routine
                // before the averages are assigned.
                swingTemp = int.Parse(swing[i]);
                if (swingTemp >= highstWeekSwing)
                {
                    highstWeekSwing = swingTemp;
                }
                // Accuracy is weighted by swing count and scaled by 0.01; for example, 10 swings
                // at 0.8 and 30 at 0.6 give (0.08 + 0.18) / 40 = 0.0065.
                cwAccuracy += (float.Parse(swing[i]) * 0.01f * accuracyAvg[i]);
                cwSpdTotal += float.Parse(speed[i]);
                cwDstTotal += float.Parse(distance[i]);
                if (float.Parse(distance[i]) > maxDistance)
                {
                    maxDistance = (float.Parse(distance[i]));
                }
                cwSwing += int.Parse(swing[i]);
                cwTempSwing += float.Parse(swing[i]);
            }
        }

        // Divides by 7 whatever the number of days present; with no swings in the window, the
        // divisions below are 0/0 and give NaN in float rather than throwing.
        avgWeekSwing = cwSwing / 7;
        avgWeekAccuracy = cwAccuracy / cwSwing;
        avgWeekSpeed = cwSpdTotal / cwTempSwing;
        avgWeekDistance = cwDstTotal / cwTempSwing;
        maxWeekDistance = maxDistance;

    }
    /// <summary>
    /// Used after every calendar load. It first sums swings on weekDates for the loaded days and
    /// for the all-club days, then resets the week slots and direction buckets, then accumulates
    /// the in-window days as CalculateWeekTotalData does, with more metrics.
    /// </summary>
    public void CalculateWeekTotalData2()
    {
        int i = 0;
        bool flag = false;

        int swingTemp = 0;
        float cwAccuracy = 0; float cwSpdTotal = 0;
        float cwDstTotal = 0;
        float cwSwing = 0;
        float cwTempSwing = 0;
        totalWeekSwing = 0;
        int tempWeekSwing = 0;

        for (int j = 0; j < index; j++)
        {
            for (int z = 0; z < 7; z++)
            {
                // The break stops at the first matching slot, and a count that does not parse
                // skips that day instead of throwing.
                if (weekDates[z] != null && weekDates[z].Equals(date[j]))
                {
                    int swingVal;
                    if (!int.TryParse(swing[j], out swingVal)) break;
                    tempWeekSwing += swingVal;
                    break;
                }
            }
        }
        totalWeekSwing = tempWeekSwing;

        int tempClubSwing = 0;
        for (int j = 0; j < allClubLen; j++)
        {
            for (int z = 0; z < 7; z++)
            {
                if (weekDates[z] != null && weekDates[z].Equals(allClubDate[j]))
                {
                    int swingVal;
                    if (!int.TryParse(allClubSwing[j], out swingVal)) break;
                    tempClubSwing += swingVal;
                    break;
                }
            }
        }
        totalSwingCount = tempClubSwing;
        float cwFaceTotal = 0;
        float cwpathTotal = 0;
        float cwaddressTotal = 0;
        float cwinpactTotal = 0;
        float cwsmashFactorTotal = 0;
        float distanceTotalPower = 0;
        highstWeekSwing = 0;
        highstWeekDistance = 0;
        // Every week slot is reset to "0" first, so a slot whose date has no stored day shows zero
        // rather than a figure from an earlier load.
        for (i = 0; i < 7; i++)
        {
            weekAccuracyAvg[i] = "0";
            weekspeedAvg[i] = "0";
            weekdistanceAvg[i] = "0";
            weekfaceAvg[i] = "0";
            weekpathAvg[i] = "0";
            weekaddressAvg[i] = "0";
            weekimpactAvg[i] = "0";
            weeksmashFactorAvg[i] = "0";
        }

        List<float> distanceAvgList = new List<float>();
        // The 13 direction counters are cleared so that getDirection reflects only this window.
        for (i = 0; i < 13; i++)
        {
            balldirections[i] = 0;
        }
        for (i = 0; i < index; i++)
        {
            if (!flag)
            {
                if (DateTime.Compare(DateTime.Parse(fullDate[i]), DateTime.Now.AddDays(-7)) >= 1)
                {
                    if (index - i <= 6)
                    {
                        lowestWeekSwing = 0;
                    }
                    flag = true;
                }
            }
            if (flag)
            {

                for (int j = 0; j < 7; j++)
                {
                    if (weekDates[j].Equals(date[i]))
                    {
                        weekAccuracyAvg[j] = accuracyAvg[i].ToString();
                        weekspeedAvg[j] = speedAvg[i].ToString();
                        weekdistanceAvg[j] = distanceAvg[i].ToString();
                        // highstWeekDistance tracks the largest day-average distance, not a total,
                        // and distanceAvgList collects one value per matched day for the spread
                        // below.
                        if (distanceAvg[i] >= highstWeekDistance)
                        {
                            highstWeekDistance = distanceAvg[i];
                        }
                        distanceAvgList.Add(distanceAvg[i]);
                        weekfaceAvg[j] = faceAvg[i].ToString();
                        weekpathAvg[j] = pathAvg[i].ToString();
                        weekaddressAvg[j] = addressAvg[i].ToString();
                        weekimpactAvg[j] = impactAvg[i].ToString();
                        weeksmashFactorAvg[j] = getSmashFactor(addressAvg[i], impactAvg[i]).ToString();
                        break;
                    }
                }
                swingTemp = int.Parse(swing[i]);
                if (swingTemp >= highstWeekSwing)
                {
                    highstWeekSwing = swingTemp;
                }
                // This weighting has no 0.01 scale; for example, 10 swings at 80 and 30 at 60 give
                // (800 + 1800) / 40 = 65.
                cwAccuracy += (float.Parse(swing[i]) * accuracyAvg[i]);
                cwSpdTotal += float.Parse(speed[i]);
                cwDstTotal += float.Parse(distance[i]);
                cwFaceTotal += float.Parse(face[i]);
                cwpathTotal += float.Parse(path[i]);
                // Face and path are passed as day averages, which are per-swing angles.
                checkDirection(faceAvg[i], pathAvg[i]);
                cwaddressTotal += float.Parse(address[i]);
                cwinpactTotal += float.Parse(impact[i]);
                cwsmashFactorTotal += float.Parse(smashFactor[i]);
                cwSwing += int.Parse(swing[i]);
                cwTempSwing += float.Parse(swing[i]);
            }
        }
        // cwSwing and cwTempSwing hold the same swing sum, so the averages below agree whichever
        // one is the divisor.
        avgWeekSwing = cwSwing / 7;
        avgWeekAccuracy = cwAccuracy / cwSwing;
        avgWeekSpeed = cwSpdTotal / cwTempSwing;
        avgWeekDistance = cwDstTotal / cwTempSwing;
        distanceTotalPower = 0;
        foreach (var value in distanceAvgList)
        {
            // Deviations are measured between day averages, and the sum is divided by the number
            // of days.
            distanceTotalPower += Mathf.Pow(value - avgWeekDistance, 2);
        }
        // With no matched days the count is 0 and the result is NaN. For example, two days at 200
        // and 220 with 10 swings each give a mean of 210, a variance of 100 and a deviation of 10.
        distanceTotalPower /= distanceAvgList.Count;
        weekDistanceStandardDeviation = (float)Math.Sqrt(distanceTotalPower);
        avgWeekFace = cwFaceTotal / cwSwing;
        avgWeekPath = cwpathTotal / cwTempSwing;
        // getDirection has to run after every checkDirection call for the window, because it picks
        // the fullest bucket.
        getDirection();
        avgWeekAddress = cwaddressTotal / cwTempSwing;
        avgWeekImpact = cwinpactTotal / cwTempSwing;
        avgWeekSmashFactor = cwsmashFactorTotal / cwTempSwing;
    }

    /// <summary>
    /// Does the same work for an earlier week: the argument is clamped to 1 through 4, week 4 is
    /// the current seven days and each lower value moves the window back seven more days.
    /// </summary>
    public void CalculateWeekTotalData2(int week)
    {
        if (week > 4)
        {
            week = 4;
        }
        else if (week < 1)
        {
            week = 1;
        }
        int i = 0;
        bool flag = false;

        int swingTemp = 0;
        float cwAccuracy = 0; float cwSpdTotal = 0;
        float cwDstTotal = 0;
        float cwSwing = 0;
        float cwTempSwing = 0;
        totalWeekSwing = 0;
        int tempWeekSwing = 0;
        // tempindex runs from -3 to 0; slot z then maps to today plus (z - 6 + 7 * tempindex)
        // days, so week 3 covers 13 through 7 days ago.
        int tempindex = week - 4;

        for (int j = 0; j < index; j++)
        {
            for (int z = 0; z < 7; z++)
            {
                tempWeekDate = DateTime.Now.AddDays(z - 6 - tempindex * -7).ToString("yyyy-MM-dd").Substring(2);
                if (tempWeekDate.Equals(date[j]))
                {
                    int swingVal;
                    if (!int.TryParse(swing[j], out swingVal)) break;
                    tempWeekSwing += swingVal;
                    break;
                }
            }
        }
        totalWeekSwing = tempWeekSwing;

        int tempClubSwing = 0;
        for (int j = 0; j < allClubLen; j++)
        {
            for (int z = 0; z < 7; z++)
            {
                tempWeekDate = DateTime.Now.AddDays(z - 6 - tempindex * -7).ToString("yyyy-MM-dd").Substring(2);
                if (tempWeekDate.Equals(allClubDate[j]))
                {
                    int swingVal;
                    if (!int.TryParse(allClubSwing[j], out swingVal)) break;
                    tempClubSwing += swingVal;
                    break;
                }
            }
        }
        totalSwingCount = tempClubSwing;
        float cwFaceTotal = 0;
        float cwpathTotal = 0;
        float cwaddressTotal = 0;
        float cwinpactTotal = 0;
        float cwsmashFactorTotal = 0;
        float distanceTotalPower = 0;
        highstWeekSwing = 0;
        highstWeekDistance = 0;
        for (i = 0; i < 7; i++)
        {
            weekAccuracyAvg[i] = "0";
            weekspeedAvg[i] = "0";
            weekdistanceAvg[i] = "0";
            weekfaceAvg[i] = "0";
            weekpathAvg[i] = "0";
            weekaddressAvg[i] = "0";
            weekimpactAvg[i] = "0";
            weeksmashFactorAvg[i] = "0";
        }

        List<float> distanceAvgList = new List<float>();
        for (int j = 0; j < 13; j++)
        {
            balldirections[j] = 0;
        }
        for (i = 0; i < index; i++)
        {
            if (!flag)
            {
                // A day qualifies when it is after Now plus 7 * (tempindex - 1) days and before
                // Now plus 7 * tempindex days; once the flag is on it stays on, so later days
                // still reach the slot matching below.
                if (DateTime.Compare(DateTime.Parse(fullDate[i]), DateTime.Now.AddDays(7 * (tempindex - 1))) >= 1 && DateTime.Compare(DateTime.Parse(fullDate[i]), DateTime.Now.AddDays(7 * (tempindex))) <= -1)
                {
                    if (index - i <= 6)
                    {
                        lowestWeekSwing = 0;
                    }
                    flag = true;
                }
            }
            if (flag)
            {

                for (int j = 0; j < 7; j++)
                {

                    tempWeekDate = DateTime.Now.AddDays(j - 6 - tempindex * -7).ToString("yyyy-MM-dd").Substring(2);
                    if (tempWeekDate.Equals(date[i]))
                    {
                        // All accumulation sits inside the slot match, because the flag alone
                        // would also let in days after the chosen week; only dates matching a
                        // shifted slot are counted.
                        weekAccuracyAvg[j] = accuracyAvg[i].ToString();
                        weekspeedAvg[j] = speedAvg[i].ToString();
                        weekdistanceAvg[j] = distanceAvg[i].ToString();
                        if (distanceAvg[i] >= highstWeekDistance)
                        {
                            highstWeekDistance = distanceAvg[i];
                        }
                        distanceAvgList.Add(distanceAvg[i]);
                        weekfaceAvg[j] = faceAvg[i].ToString();
                        weekpathAvg[j] = pathAvg[i].ToString();
                        weekaddressAvg[j] = addressAvg[i].ToString();
                        weekimpactAvg[j] = impactAvg[i].ToString();
                        weeksmashFactorAvg[j] = getSmashFactor(addressAvg[i], impactAvg[i]).ToString();
                        swingTemp = int.Parse(swing[i]);
                        if (swingTemp >= highstWeekSwing)
                        {
                            highstWeekSwing = swingTemp;
                        }
                        cwAccuracy += (float.Parse(swing[i]) * accuracyAvg[i]);
                        cwSpdTotal += float.Parse(speed[i]);
                        cwDstTotal += float.Parse(distance[i]);
                        cwFaceTotal += float.Parse(face[i]);
                        cwpathTotal += float.Parse(path[i]);
                        checkDirection(faceAvg[i], pathAvg[i]);
                        cwaddressTotal += float.Parse(address[i]);
                        cwinpactTotal += float.Parse(impact[i]);
                        cwsmashFactorTotal += float.Parse(smashFactor[i]);
                        cwSwing += int.Parse(swing[i]);
                        cwTempSwing += float.Parse(swing[i]);
                        break;
                    }
                }
            }
        }
        avgWeekSwing = cwSwing / 7;
        avgWeekAccuracy = cwAccuracy / cwSwing;
        avgWeekSpeed = cwSpdTotal / cwTempSwing;
        avgWeekDistance = cwDstTotal / cwTempSwing;
        distanceTotalPower = 0;
        foreach (var value in distanceAvgList)
        {
            distanceTotalPower += Mathf.Pow(value - avgWeekDistance, 2);
        }
        distanceTotalPower /= distanceAvgList.Count;
        weekDistanceStandardDeviation = (float)Math.Sqrt(distanceTotalPower);
        avgWeekFace = cwFaceTotal / cwSwing;
        avgWeekPath = cwpathTotal / cwTempSwing;
        getDirection();
        avgWeekAddress = cwaddressTotal / cwTempSwing;
        avgWeekImpact = cwinpactTotal / cwTempSwing;
        avgWeekSmashFactor = cwsmashFactorTotal / cwTempSwing;
    }
    /// <summary>
    /// Sorts one day into one of 13 buckets, first by path band (-3 to 3, above 3, below -3), then
    /// by face against the square band of -1.6 to 1.6. If either angle is NaN, every comparison
    /// fails and nothing is counted.
    /// </summary>
    public void checkDirection(float faceangle_, float pathangle_)
    {
        if (pathangle_ >= -3 && pathangle_ <= 3)
        {
            if (faceangle_ >= -1.6 && faceangle_ <= 1.6)
            {
                balldirections[0]++; return;
            }
            else
            {
                // Buckets 1 and 2 take a path beyond plus or minus 2 with the face on the opposite
                // side inside a sloped limit; for example, a path of 2.5 gives a limit of -3.25,
                // so a face of -2 goes to bucket 1 and a face of -4 goes to bucket 4.
                if (pathangle_ > 2 && (faceangle_ < -1.6) && faceangle_ >= (-3 + (pathangle_ - 2) * (-1) / 2))
                {
                    balldirections[1]++; return;
                }
                else if (pathangle_ < -2 && (faceangle_ > 1.6) && faceangle_ <= (3 + (pathangle_ + 2) * (-1) / 2))
                {
                    balldirections[2]++; return;
                }
                else if (faceangle_ > 1.6)
                {
                    balldirections[3]++; return;
                }
                else if (faceangle_ < -1.6)
                {
                    balldirections[4]++; return;
                }
            }
        }
        else
        {
            if (pathangle_ > 3)
            {
                if (faceangle_ >= -1.6 && faceangle_ <= 1.6)
                {
                    balldirections[5]++; return;
                }
                else if (faceangle_ > 1.6)
                {
                    balldirections[6]++; return;
                }
                else if (faceangle_ <= -pathangle_ * 0.6f)
                {
                    balldirections[7]++; return;
                }
                else
                {
                    balldirections[8]++; return;
                }
            }
            else if (pathangle_ < -3)
            {
                if(faceangle_ >= -1.6 && faceangle_ <= 1.6)
                {
                    balldirections[9]++; return;
                }
                else if(faceangle_ < -1.6)
                {
                    balldirections[10]++; return;
                }
                else if(faceangle_ >= -pathangle_ * 0.6f)
                {
                    balldirections[11]++; return;
                }
                else{
                    balldirections[12]++;return;
                }
            }
        }
    }
    /// <summary>
    /// Counters for the 13 buckets, filled by checkDirection and cleared at the start of each
    /// CalculateWeekTotalData2 run.
    /// </summary>
    int[] balldirections = new int[13];
    /// <summary>
    /// One-based index of the most frequent bucket, or 20 when no bucket was counted.
    /// </summary>
    public int direction = 20;
    /// <summary>
    /// Strict greater-than keeps the earliest bucket on a tie; for example, counts of 0, 3, 3 in
    /// the first three buckets give direction 2.
    /// </summary>
    private void getDirection()
    {
        int max = 0;

        for (int i = 0; i < balldirections.Length; i++)
        {
            if (balldirections[i] > max)
            {
                direction = i + 1;
                max = balldirections[i];
            }
        }
        if (max == 0)
        {
            direction = 20;
        }
    }
    /// <summary>
    /// Works from the difference of address minus impact: under 3 in size it returns 1.5, negative
    /// differences are first divided by 1.2, and the result is 1.5 - |difference| / 36 with a floor
    /// of 0.8.
    /// </summary>
    public float getSmashFactor(float address, float impact)
    {
        float temp = 0;
        float face;
        face = address - impact;

        // This band makes the result jump from 1.5 to about 1.417 at a difference of exactly 3.
        if (Mathf.Abs(face) < 3)
        {
            return 1.5f;
        }
        else if (face < 0)
        {
            face = face / 1.2f;
        }
        // For example, address 10 and impact 0 give 1.5 - 10/36, about 1.222; address 0 and impact
        // 12 give -10 after scaling and the same 1.222; a difference of 30 would give about 0.667
        // and is raised to 0.8.
        temp = 1.5f - Mathf.Abs(face / 36);

        if (temp < 0.8f)
        {
            temp = 0.8f;
        }
        return temp;
    }
    /// <summary>
    /// Looks up the day by its yy-MM-dd key among the loaded slots and copies that day's averages;
    /// it reads whatever the last fetch left in the arrays.
    /// </summary>
    public void GetStatisticsAvgDay(string day)
    {
        int i = 0;
        for (i = 0; i < index; i++)
        {
            if (date[i].Equals(day))
            {
                avgDayAccuracy = accuracyAvg[i];
                avgDayDistance = distanceAvg[i];
                avgDaySpeed = speedAvg[i];

                break;
            }
        }
        // The loop leaves i equal to index only when no slot matched, and then all three day
        // figures fall back to 0.
        if (i == index)
        {
            avgDayAccuracy = 0;
            avgDaySpeed = 0;
            avgDayDistance = 0;
        }

    }
}
