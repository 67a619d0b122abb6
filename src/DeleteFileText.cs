/*
 * Deletes one recorded swing. It removes its entry from the shared SwingRecord dictionary by
 * shifting later values down one key, then deletes recording JSON files whose names contain the
 * shown date. When cam is active, it also deletes the matching saved-motion folder. The work runs
 * in a coroutine one frame after the click, and the list is then refreshed by toggling an ancestor
 * object.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TalvaTo;


public class DeleteFileText : MonoBehaviour
{
    public GameObject cam;
    public SetFileText fileData;

    public void Click()
    {
        StartCoroutine(Delete());
    }

    IEnumerator Delete()
    {
        yield return null;              //It must be done one frame after.
        Dictionary<string, string> swingDataAnalysis = SwingRecord.swingDataAnalysis;
        string[] dataOrder = new string[swingDataAnalysis.Keys.Count];
        int dataCnt = swingDataAnalysis.Keys.Count;
        swingDataAnalysis.Keys.CopyTo(dataOrder, 0);
        string id = fileData.id;
        string date = fileData.FileTimeText.text;
        bool remove = false;
        // From the matching key onward, in the order CopyTo gave, each key takes the next key's
        // value. For keys A,B,C, deleting B leaves B holding C's value, so the now-duplicate last
        // key is removed below.
        for (int cnt = 0; cnt < dataCnt; cnt++)
        {
            string tmpKey = dataOrder[cnt];
            if (string.Compare(id, tmpKey) == 0)
                remove = true;
            if (remove)
            {
                if (cnt + 1 < dataCnt)
                {
                    string tmpNextKey = string.Copy(dataOrder[cnt + 1]);
                    if (swingDataAnalysis.ContainsKey(tmpNextKey) && swingDataAnalysis.ContainsKey(tmpKey))
                        swingDataAnalysis[tmpKey] = string.Copy(swingDataAnalysis[tmpNextKey]);
                }
            }
        }
        // Drops the last key and decrements SwingCurve.size so the count matches the dictionary.
        if (swingDataAnalysis.ContainsKey(dataOrder[dataCnt - 1]))
        {
            swingDataAnalysis.Remove(dataOrder[dataCnt - 1]);
            SwingCurve.size--;
        }
        
        DirectoryInfo di = new DirectoryInfo(SgPaths.PersistentDataPath + "/Recordings");
        FileInfo[] files = di.GetFiles("*.json");
        if(files.Length > 0)
        {
            for(int i=0; i<files.Length; ++i)
            {
                // This is a substring match, so every JSON file whose name contains the date text
                // is deleted.
                if (files[i].Name.Contains(date))
                    files[i].Delete();
            }
        }

        if(cam.activeSelf)
        {
            di = new DirectoryInfo(SgPaths.PersistentDataPath + "/SavedMotion/Swing" + date );
            files = di.GetFiles();
            if (files.Length > 0)
            {
                for (int i = 0; i < files.Length; ++i)
                    files[i].Delete();
            }
            // The folder is emptied first because DirectoryInfo.Delete() without recursion fails
            // on a non-empty directory.
            di.Delete();
        }

        dataOrder = null;
        this.transform.parent.parent.parent.parent.gameObject.SetActive(false);      // Refresh the list
        this.transform.parent.parent.parent.parent.gameObject.SetActive(true);
    }


}
