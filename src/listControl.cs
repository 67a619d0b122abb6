/*
 * Filters the course entries that are children of this object and pages them into a list whose
 * height follows the row count. Each filter method checks every child's fieldInfo, sets its listed
 * flag, activates at most the first ten matches and hides the rest, then sets the height to shown
 * rows times buttonHeight. activeCount and childCount are shared by all the methods and hold the
 * shown and matching counts. Update compares the scroll offset against the height and calls
 * checkList to reveal up to ten more listed entries. CountryUpdate clears province, which makes
 * ListUpdate fall back to the country filter.
 */
using System;
using UnityEngine;
using UnityEngine.UI;


public class listControl : MonoBehaviour
{

    /// <summary>
    /// Row height in UI units; the list height is always activeCount times this value, so 10 rows
    /// give 710.
    /// </summary>
    public int buttonHeight = 71;
    public Transform fieldList;
    public string country;
    /// <summary>
    /// An empty value means filtering by country; the methods read its Length, so it must not be
    /// null.
    /// </summary>
    public string province; // 주 정보 판단 변수

    private RectTransform rectTransform;
    private fieldInfo tempInfo;
    public float testHeight;
    private Transform child;
    /// <summary>
    /// Added to the scroll offset in Update's load-more test; nothing in this class assigns it.
    /// </summary>
    public float contentHeight;
    /// <summary>
    /// Number of listed entries currently active; checkList raises it by up to ten per call.
    /// </summary>
    public int activeCount;
    /// <summary>
    /// Number of entries that passed the last filter, whether shown or hidden; this is not the
    /// Transform child count.
    /// </summary>
    public int childCount;

    void Start()
    {
        rectTransform = GetComponent<RectTransform>();
        // The filtered entries are always this object's own children, and any inspector value here
        // is replaced.
        fieldList = transform;
        if (!string.IsNullOrEmpty(country)) CountryUpdate();
    }
    private void OnEnable()
    {
        // On first activation, OnEnable runs before Start while rectTransform is still null, so
        // this guard skips it and Start does the first refresh. Later re-enables refresh the list
        // again.
        if (rectTransform != null && fieldList != null && !string.IsNullOrEmpty(country))
        {
            CountryUpdate();
        }
    }


    void Update()
    {
        testHeight = rectTransform.anchoredPosition.y;
        // Loads more rows when the offset plus contentHeight passes the current height and hidden
        // matches remain. Example: 10 rows make the height 710; with contentHeight 400, an offset
        // of 320 gives 720 > 710, so checkList shows up to ten more and the height becomes 1420
        // when ten remain.
        if ((testHeight + contentHeight) > rectTransform.sizeDelta.y && activeCount < childCount)
        {
            checkList();
        }
    }

    public void CountryUpdate()
    {
        activeCount = 0;
        childCount = 0;
        // Clearing province sends later ListUpdate and sorting calls back to country filtering.
        province = "";

        for (int i = 0; i < fieldList.childCount; i++)
        {
            child = fieldList.GetChild(i);
            tempInfo = child.GetComponent<fieldInfo>();

            // Entries from another country, or not finished, are hidden and unlisted. The first
            // ten matches are shown, and the rest stay listed but hidden for checkList to reveal.
            // Example: 25 matches give activeCount 10 and childCount 25.
            if (tempInfo.country != country || !tempInfo.finished)
            {
                child.gameObject.SetActive(false);
                tempInfo.listed = false;
            }
            else
            {
                tempInfo.listed = true;
                if (childCount < 10)
                {
                    activeCount++;
                    child.gameObject.SetActive(true);
                }
                else
                {
                    child.gameObject.SetActive(false);
                }

                // childCount counts every match, hidden ones included, so activeCount < childCount
                // means more rows can be loaded.
                childCount++;
            }
        }

        rectTransform.sizeDelta = new Vector2(rectTransform.sizeDelta.x, activeCount * buttonHeight); // buttonHeight
    }

    public void ListUpdate()
    {
        activeCount = 0;
        childCount = 0;

        // With no province, this becomes a country refresh and returns, since CountryUpdate resets
        // the counters itself.
        if (province.Length == 0)
        {
            CountryUpdate();
            return;
        }


        for (int i = 0; i < fieldList.childCount; i++)
        {
            child = fieldList.GetChild(i);
            tempInfo = child.GetComponent<fieldInfo>();

            // Matching here uses only province and the finished flag; country is not compared.
            if (tempInfo.province != province || !tempInfo.finished)
            {
                child.gameObject.SetActive(false);
                tempInfo.listed = false;
            }
            else
            {
                tempInfo.listed = true;
                if (childCount < 10)
                {
                    activeCount++;
                    child.gameObject.SetActive(true);
                }
                else
                {
                    child.gameObject.SetActive(false);
                }
                childCount++;
            }
        }


        rectTransform.sizeDelta = new Vector2(rectTransform.sizeDelta.x, activeCount * buttonHeight); // buttonHeight
    }

    void checkList()
    {
        if (activeCount < childCount)
        {
            // tempCount is the target after this page, ten more than the current count.
            int tempCount = activeCount + 10;

            // Scanning starts at child index activeCount. The shown entries are the first
            // activeCount listed ones, and the k-th listed entry sits at index k or later, so no
            // hidden listed entry lies before that index. Entries are shown until ten more are
            // active, for example from 10 to 20, or until the children run out.
            for (int j = activeCount; j < fieldList.childCount; j++)
            {
                child = fieldList.GetChild(j);
                tempInfo = child.GetComponent<fieldInfo>();

                if (tempInfo.listed && (!child.gameObject.activeSelf))
                {
                    activeCount++;
                    child.gameObject.SetActive(true);
                }

                if (activeCount == tempCount)
                    break;
            }
            // The height is recomputed from the new count, so Update's next comparison uses the
            // extended list.
            rectTransform.sizeDelta = new Vector2(rectTransform.sizeDelta.x, activeCount * buttonHeight); // buttonHeight

        }
    }

    /// <summary>
    /// Lists favorites: with a province set, the favorites in that province; otherwise, the
    /// favorites in the current country. Matches are paged like the other filters, with the first
    /// ten shown.
    /// </summary>
    public void SortingUpdateFavorite()
    {
        activeCount = 0;
        childCount = 0;

        // 주 정보가 있는 경우
        if (province.Length != 0)
        {
            for (int i = 0; i < fieldList.childCount; i++)
            {
                child = fieldList.GetChild(i);
                tempInfo = child.GetComponent<fieldInfo>();

                if (tempInfo.province != province)
                {
                    child.gameObject.SetActive(false);
                    tempInfo.listed = false;
                    continue;
                }
                else
                {
                    if (!tempInfo.favorite)
                    {
                        child.gameObject.SetActive(false);
                        tempInfo.listed = false;
                        continue;
                    }
                    else
                    {
                        tempInfo.listed = true;
                        if (childCount < 10)
                        {
                            activeCount++;
                            child.gameObject.SetActive(true);
                        }
                        else
                        {
                            child.gameObject.SetActive(false);
                        }

                        childCount++;
                    }
                }
            }
        }
        else
        {
            for (int i = 0; i < fieldList.childCount; i++)
            {
                child = fieldList.GetChild(i);
                tempInfo = child.GetComponent<fieldInfo>();

                if (!tempInfo.favorite)
                {
                    child.gameObject.SetActive(false);
                    tempInfo.listed = false;
                    continue;
                }
                else
                {
                    if (tempInfo.country != country)
                    {
                        child.gameObject.SetActive(false);
                        tempInfo.listed = false;
                        continue;
                    }
                    else
                    {
                        tempInfo.listed = true;
                        if (childCount < 10)
                        {
                            activeCount++;
                            child.gameObject.SetActive(true);
                        }
                        else
                        {
                            child.gameObject.SetActive(false);
                        }

                        childCount++;
                    }
                }
            }
        }


        rectTransform.sizeDelta = new Vector2(rectTransform.sizeDelta.x, activeCount * buttonHeight); // buttonHeight
    }

    /// <summary>
    /// Uses the same paging and the same province-or-country rule as SortingUpdateFavorite, keyed
    /// on the bought flag.
    /// </summary>
    public void SortingUpdateBought()
    {
        activeCount = 0;
        childCount = 0;

        // 주 정보가 있는 경우
        if (province.Length != 0)
        {
            for (int i = 0; i < fieldList.childCount; i++)
            {
                child = fieldList.GetChild(i);
                tempInfo = child.GetComponent<fieldInfo>();

                if (tempInfo.province != province)
                {
                    child.gameObject.SetActive(false);
                    tempInfo.listed = false;
                    continue;
                }
                else
                {
                    if (!tempInfo.bought)
                    {
                        child.gameObject.SetActive(false);
                        tempInfo.listed = false;
                        continue;
                    }
                    else
                    {
                        tempInfo.listed = true;
                        if (childCount < 10)
                        {
                            activeCount++;
                            child.gameObject.SetActive(true);
                        }
                        else
                        {
                            child.gameObject.SetActive(false);
                        }

                        childCount++;
                    }
                }
            }
        }
        else
        {
            for (int i = 0; i < fieldList.childCount; i++)
            {
                child = fieldList.GetChild(i);
                tempInfo = child.GetComponent<fieldInfo>();

                if (!tempInfo.bought)
                {
                    child.gameObject.SetActive(false);
                    tempInfo.listed = false;
                    continue;
                }
                else
                {
                    if (tempInfo.country != country)
                    {
                        child.gameObject.SetActive(false);
                        tempInfo.listed = false;
                        continue;
                    }
                    else
                    {
                        tempInfo.listed = true;
                        if (childCount < 10)
                        {
                            activeCount++;
                            child.gameObject.SetActive(true);
                        }
                        else
                        {
                            child.gameObject.SetActive(false);
                        }

                        childCount++;
                    }
                }
            }
        }

        rectTransform.sizeDelta = new Vector2(rectTransform.sizeDelta.x, activeCount * buttonHeight); // buttonHeight
    }

    /// <summary>
    /// Uses the same scheme as SortingUpdateFavorite, keyed on the downloaded flag.
    /// </summary>
    public void SortingUpdateDownloaded()
    {
        activeCount = 0;
        childCount = 0;

        // 주 정보가 있는 경우
        if (province.Length != 0)
        {
            for (int i = 0; i < fieldList.childCount; i++)
            {
                child = fieldList.GetChild(i);
                tempInfo = child.GetComponent<fieldInfo>();

                if (tempInfo.province != province)
                {
                    child.gameObject.SetActive(false);
                    tempInfo.listed = false;
                    continue;
                }
                else
                {
                    if (!tempInfo.downloaded)
                    {
                        child.gameObject.SetActive(false);
                        tempInfo.listed = false;
                        continue;
                    }
                    else
                    {
                        tempInfo.listed = true;
                        if (childCount < 10)
                        {
                            activeCount++;
                            child.gameObject.SetActive(true);
                        }
                        else
                        {
                            child.gameObject.SetActive(false);
                        }

                        childCount++;
                    }
                }
            }
        }
        else
        {
            for (int i = 0; i < fieldList.childCount; i++)
            {
                child = fieldList.GetChild(i);
                tempInfo = child.GetComponent<fieldInfo>();

                if (!tempInfo.downloaded)
                {
                    child.gameObject.SetActive(false);
                    tempInfo.listed = false;
                    continue;
                }
                else
                {
                    if (tempInfo.country != country)
                    {
                        child.gameObject.SetActive(false);
                        tempInfo.listed = false;
                        continue;
                    }
                    else
                    {
                        tempInfo.listed = true;
                        if (childCount < 10)
                        {
                            activeCount++;
                            child.gameObject.SetActive(true);
                        }
                        else
                        {
                            child.gameObject.SetActive(false);
                        }

                        childCount++;
                    }
                }
            }
        }
        rectTransform.sizeDelta = new Vector2(rectTransform.sizeDelta.x, activeCount * buttonHeight); // buttonHeight
    }

    /// <summary>
    /// Lists finished entries of the current country whose code starts with p or P; when a province
    /// is set, it must also match. Example: a No of " P12" is trimmed and lower-cased to "p12" and
    /// qualifies. A null or empty No fails isNotEmpty before Trim is reached, so it never throws.
    /// </summary>
    public void SortingUpdatePremium()
    {
        activeCount = 0;
        childCount = 0;
        for (int i = 0; i < fieldList.childCount; i++)
        {
            child = fieldList.GetChild(i);
            tempInfo = child.GetComponent<fieldInfo>();

            // No 필드가 비어 있으면 reject
            bool isNotEmpty = !string.IsNullOrEmpty(tempInfo.No);

            // 주 정보가 있으면 체크, 없으면 무시
            bool isCorrectProvince = (province.Length == 0) || (tempInfo.province == province);
            // ✅ No 필드가 실제로 P로 시작하는지 확인
            bool isPremium = isNotEmpty && tempInfo.No.Trim().ToLowerInvariant().StartsWith("p");

            // 종합 조건
            if (!isCorrectProvince || !isPremium || tempInfo.country != country || !tempInfo.finished)
            {
                child.gameObject.SetActive(false);
                tempInfo.listed = false;
            }
            else
            {
                tempInfo.listed = true;
                if (childCount < 10)
                {
                    activeCount++;
                    child.gameObject.SetActive(true);
                }
                else
                {
                    child.gameObject.SetActive(false);
                }

                childCount++;
            }
        }

        rectTransform.sizeDelta = new Vector2(rectTransform.sizeDelta.x, activeCount * buttonHeight); // buttonHeight
    }

}
