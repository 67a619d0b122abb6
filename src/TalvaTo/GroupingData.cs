/*
 * Builds per-day swing statistics from the JSON recordings under the persistent data path, after
 * first deleting files last written more than a week before today. StartGroupdata launches a
 * coroutine that reads one file per frame. Each file is keyed by eight characters of its name, and
 * its speed and a computed accuracy score are added to a DataGroup whose averages are recomputed
 * after every file. GroupingEnd is set when the coroutine finishes. The query methods read the
 * dictionary by key and return 0 when a key is missing.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
namespace TalvaTo
{

public class GroupingData : MonoBehaviour
{
    /// <summary>
    /// A DataGroup is created when the first file for its key is read, which is why SwingCount
    /// starts at 1 rather than 0.
    /// </summary>
    public class DataGroup
    {
        public string Date;
        public int SwingCount;

        public float SpeedAVG;
        public float mSpeedTotal;

        public float AccuraryAVG;
        public float mAccuraryTotal;

        public float DistanceAVG;
        public float mDistanceTotal;

        /// <summary>
        /// SwingCount is at least 1 here, so the division is defined. DistanceAVG is not updated.
        /// </summary>
        public void AVGdata()
        {
            SpeedAVG = mSpeedTotal / SwingCount;
            AccuraryAVG = mAccuraryTotal / SwingCount;
        }

        public DataGroup(string date_)
        {
            Date = date_;
            SwingCount = 1;
            SpeedAVG = 0f;
            mSpeedTotal = 0f;
            AccuraryAVG = 0f;
            mAccuraryTotal = 0f;
            DistanceAVG = 0f;
            mDistanceTotal = 0f;


        }
    }

    private Dictionary<string, DataGroup> GroupDataList = new Dictionary<string, DataGroup>();
    public bool GroupingEnd = false;

    public void StartGroupdata()
    {
        StartCoroutine(GroupData());
    }


    private IEnumerator GroupData()
    {
        string path = SgPaths.PersistentDataPath + "/Recordings";

        DirectoryInfo directoryInfo = new DirectoryInfo(path);
        if (!directoryInfo.Exists)
        {
            GroupingEnd = true;
            yield break;
        }

        FileInfo[] groupingFiles = directoryInfo.GetFiles("*.json");

        if (groupingFiles.Length != 0)
        {
            // A fixed-width year-month-day string compares in date order, so a file written eight
            // days ago compares lower and is deleted, while one written exactly seven days ago is
            // kept.
            string Weekago = DateTime.Today.AddDays(-7).ToString("yyyy-MM-dd");
            for (int i = 0; i < groupingFiles.Length; i++)
            {
                if (Weekago.CompareTo(groupingFiles[i].LastWriteTime.ToString("yyyy-MM-dd")) > 0)
                {
                    File.Delete(path + "/" + groupingFiles[i].Name);
                }
            }
        }

        // The files are listed again so that deleted ones are not read.
        groupingFiles = directoryInfo.GetFiles("*.json");

        SwingDataClass _One = new SwingDataClass();

        if (groupingFiles.Length != 0)
        {
            for (int i = 0; i < groupingFiles.Length; i++)
            {
                // Yielding once per file spreads the reading over frames.
                yield return null;

                string key = groupingFiles[i].Name.Substring(7, 8);

                try
                {
                    // For the first file of a key, the indexer throws and the catch creates the
                    // group. If a later file for an existing key fails to parse, the catch sees
                    // the key and skips that file.
                    if (GroupDataList[key] != null)
                    {
                        _One = JsonUtility.FromJson<SwingDataClass>(File.ReadAllText(path + "/" + groupingFiles[i].Name));
                        float speed = float.Parse(_One.Speed);
                        float accuracy = AccuracyOperator(_One);
                        GroupDataList[key].SwingCount++;
                        GroupDataList[key].mSpeedTotal += speed;
                        GroupDataList[key].mAccuraryTotal += accuracy;
                    }
                }
                catch
                {
                    if (GroupDataList.ContainsKey(key))
                    {
                        continue;
                    }
                    GroupDataList.Add(key, new DataGroup(key));
                    _One = JsonUtility.FromJson<SwingDataClass>(File.ReadAllText(path + "/" + groupingFiles[i].Name));
                    GroupDataList[key].mSpeedTotal += float.Parse(_One.Speed);
                    GroupDataList[key].mAccuraryTotal += AccuracyOperator(_One);
                }

                GroupDataList[key].AVGdata();

            }
            GroupingEnd = true;
        }
        else
        {
            GroupingEnd = true;
        }

    }


    /// <summary>
    /// The score is the sum of four sub-scores, halved. Face-minus-path 0 gives 101, smash 1.5
    /// gives 50, and zero club X and Z shifts give 27.5 each, so the total is 206 / 2 = 103. The
    /// sub-scores are not clamped and can go negative.
    /// </summary>
    private float AccuracyOperator(SwingDataClass data_)
    {
        float val = 0f;

        float AFP = float.Parse(data_.FaceAngle) - float.Parse(data_.PathAngle); // 0
        float SF = float.Parse(data_.SmashFactor); // 1.5
       

        float sholderW = Math.Abs(float.Parse(data_.AddressClubX) - float.Parse(data_.ImpactClubX));
        float sholderL = Math.Abs(float.Parse(data_.AddressClubZ) - float.Parse(data_.ImpactClubZ));

        float accuracy_FP = 100f * (1-(Math.Abs(AFP+1f-1f)-1)* 0.01f );
        float accuracy_SF = 50f * (1 - Math.Abs(SF - 1.5f) / 1.5f);
        float accauracy_SW = 25 * (1-(Math.Abs(sholderW+1f-1f)-1)*0.1f);
        float accauracy_SL = 25 * (1-(Math.Abs(sholderL+1f-1f)-1)*0.1f);
       

        val = (val + accuracy_FP + accuracy_SF + accauracy_SW + accauracy_SL) / 2;

        return val;
    }

    /// <summary>
    /// A missing date throws inside the try, and the method returns 0.
    /// </summary>
    public int GroupDataCountOut(string date)
    {
        try
        {
            return GroupDataList[date].SwingCount;
        }
        catch
        {
            return 0;
        }
    }

    public float GroupDataSpeedOut(string date)
    {
        try
        {
            return GroupDataList[date].SpeedAVG;
        }
        catch
        {
            return 0f;
        }
    }

    public float GroupDataAccuracydOut(string date)
    {
            try
        {
            return GroupDataList[date].AccuraryAVG;
        }
        catch
        {
            return 0f;
        }
    }

    /// <summary>
    /// The date is expected as 8 characters with the day in its last two. The loop counts the day
    /// number down within the same six-character prefix, and missing days add 0 but still count in
    /// the divide by 7. For example, speeds of 10 and 20 on the two latest days give 30 / 7 ≈ 4.29.
    /// </summary>
    public float WeekSpeedOut(string date)
    {
        int countDate;
        string tempDate;
        float val = 0f;

        countDate = int.Parse(date.Substring(6, 2));
        tempDate = date;


        for (int i = 0;i < 7; ++i)
        {
                        try
            {
                val += GroupDataList[tempDate].SpeedAVG;
                countDate-=1;
                tempDate = date.Substring(0, 6) + countDate.ToString("00");
            }
            catch
            {
                countDate-=1;
                tempDate = date.Substring(0, 6) + countDate.ToString("00");
            }
        }
        return val / 7f;
    }

        /// <summary>
        /// This works the same way as WeekSpeedOut, but over the daily accuracy averages.
        /// </summary>
        public float WeekAccuracyOut(string date)
    {
        int countDate;
        string tempDate;
        float val = 0f;

        countDate = int.Parse(date.Substring(6, 2));
        tempDate = date;

        for (int i = 0; i < 7; ++i)
        {
            try
            {
                val += GroupDataList[tempDate].AccuraryAVG;
                countDate-=1;
                tempDate = date.Substring(0, 6) + countDate.ToString("00");
            }
            catch
            {
                countDate-=1;
                tempDate = date.Substring(0, 6) + countDate.ToString("00");
            }
        }
        return val / 7f;
    }

    /// <summary>
    /// Only the dictionary is emptied; GroupingEnd keeps its value.
    /// </summary>
    public void DataClear()
    {
        GroupDataList.Clear();
    }
}
}
