using System.Collections.Generic;
using UnityEngine;

namespace TalvaTo
{
    /// <summary>
    /// The list of saved swings on the analysis load panel. Each time the list is shown (and after
    /// a delete, which hides and shows it again) it is rebuilt from SwingRecord.swingDataAnalysis:
    /// one <see cref="SetFileText"/> row per stored swing, newest first, made from the row
    /// template. The row picked last is kept in selected/selectedJson/FileName/FileTime.
    /// </summary>
    public class SetSwingDataList : MonoBehaviour
    {
        public SetFileText item;            // 행 템플릿 (비활성)
        public Transform content;           // 행이 놓이는 곳
        public ClubNameList nameList;       // 클럽 번호 → 이름

        public string FileName;
        public string FileTime;
        public string selectedJson;
        public GameObject selected;

        readonly List<SetFileText> rows = new List<SetFileText>();

        void OnEnable()
        {
            Refresh();
        }

        public void Refresh()
        {
            foreach (SetFileText row in rows)
                if (row != null)
                    Destroy(row.gameObject);
            rows.Clear();
            if (item == null)
                return;
            Transform parent = content != null ? content : transform;
            // The keys were given in order, newest first (SwingData0 = newest).
            foreach (KeyValuePair<string, string> data in SwingRecord.swingDataAnalysis)
            {
                if (string.IsNullOrEmpty(data.Value))
                    continue;
                SetFileText row = Instantiate(item, parent);
                row.id = data.Key;
                row.JsonData = data.Value;
                row.parrent = this;
                row.gameObject.name = data.Key;
                row.gameObject.SetActive(true);
                rows.Add(row);
            }
        }
    }
}
