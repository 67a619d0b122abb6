/*
 * Builds the online map-select list from courses already downloaded to a local maps folder. Awake
 * records the folder's file names. Instantiate matches them against the fieldInfo entries under
 * content2 and creates button prefabs up to the match count. FieldInfoToPrefab copies titles,
 * codes and image addresses into those buttons, and LoadImg then downloads each preview image.
 * Each step reads lists filled by the step before it, so they need to run in that order.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class SelectMap : MonoBehaviour
{
    public GameObject prefabs;
    public GameObject content2;

    public int downNum;                                                                                                    // 다운로드 받은 맵 갯수

    private List<fieldInfo> tempInfo;

    public List<Transform> mapBtn;
    public List<string> titles;
    public List<string> codes;

    public List<Text> prefab_Title;
    public List<string> prefab_Code;
    public List<string> prefab_Url;

    public List<string> viewImage;
    public List<string> url;

    public List<RawImage> img;

    public List<string> no;

    GameObject btn;

    public string path;
    public void Awake()
    {
        // Combining a one-element array returns that element unchanged, so path is just the maps
        // folder under the persistent data path.
        path = Path.Combine(new string[] {Path.Combine(SgPaths.PersistentDataPath, "maps")});

        DirectoryInfo dir = new DirectoryInfo(path);
        // DirectoryInfo.GetFiles throws DirectoryNotFoundException if the folder does not exist.
        // Names are lower-cased so that matching against course codes ignores case; each name
        // keeps its extension, so only a file named exactly like a code matches.
        FileInfo[] info = dir.GetFiles();

        foreach(FileInfo fileInfo in info)
        {
            no.Add(fileInfo.Name.ToLower());
        }
    }

    // 인스턴스화
    public void Instantiate()
    {
        downNum = 0;
        titles = new List<string>();
        codes = new List<string>();
        viewImage = new List<string>();

        // Every child of content2 must carry a fieldInfo component; otherwise GetComponent yields
        // null and reading No throws.
        for(int i = 0; i < content2.transform.childCount; i++)                                                         // 진행하는 방을 확인한다
        {
            for(int j = 0; j < no.Count; j++)
            {
                if (no[j].ToLower() == content2.transform.GetChild(i).GetComponent<fieldInfo>().No.ToLower())          // 다운로드 되어 있는 코스인지 확인한다
                {
                    titles.Add(content2.transform.GetChild(i).GetComponent<fieldInfo>().fieldName);                     // 다운로드되어 있는 코스의 이름을 추가한다
                    codes.Add(content2.transform.GetChild(i).GetComponent<fieldInfo>().No);                             // 다운로드되어 있는 코스의 코드를 추가한다
                    viewImage.Add(content2.transform.GetChild(i).GetComponent<fieldInfo>().viewURL);                    // 다운로드되어 있는 코스의 주소를 추가한다

                    downNum++;                                                                                          // 다운로드 개수를 추가한다
                }
            }
        }

        // Existing children are kept and never removed, so only the shortfall is created. With 2
        // children and downNum 5, three prefabs are added and given codes[2] to codes[4].
        if(this.gameObject.transform.childCount < downNum)                                                              // 현재 프리팹 개수가 다운로드 된 맵보다 적은 경우
        {
            for(int i = this.gameObject.transform.childCount; i < downNum; i++)                                         // 부족한 개수만큼 인스턴스화
            {
                // With two arguments, this call resolves to UnityEngine.Object.Instantiate, not to
                // this class's parameterless Instantiate.
                btn = Instantiate(prefabs, gameObject.transform);                                                       // prefab 인스턴스화
                // The prefab's second child must hold a SelectMapBtn; its ChoiceBtn later writes
                // this code into the MapSelectCode text.
                btn.transform.GetChild(1).GetComponent<SelectMapBtn>().code = codes[i];
            }
        }
    }

    public void FieldInfoToPrefab()                                                                                     // 프리팹에 맵 이름과 맵 코드를 부여한다
    {
        // Fills the lists only while both stored lists are no longer than downNum; otherwise all
        // three are cleared so that a later call rebuilds them. Each child's third child must hold
        // a Text, and titles, codes and viewImage need at least one entry per child.
        if(prefab_Title.Count <= downNum && prefab_Url.Count <= downNum)                                                // 맵 정보를 추가하지 않았거나. 다운로드해준 맵의 개수가 다르다면
        {
            for(int i = 0; i < this.gameObject.transform.childCount; i++)                                                    
            {
                prefab_Title.Add(this.gameObject.transform.GetChild(i).GetChild(2).GetComponent<Text>());               // 프리팹에 지형 이름 정보를 추가
                
                prefab_Title[i].text = titles[i];
                
                prefab_Code.Add(codes[i]);                                                                              // 프리팹에 지형 코드를 추가
                prefab_Url.Add(viewImage[i]);                                                                           // 프리팹에 지형 주소를 추가
            }
        }

        else                                                                                                            // 지형 정보를 확인해서 확인하고, 재생성 해줄 필요가 없다면
        {
            prefab_Code.Clear();
            prefab_Title.Clear();
            prefab_Url.Clear();
        }
        
    }

    // Url에 있는 이미지를 Texture으로 변경
    public void LoadImg()
    {
        StartCoroutine(GetTexture());
    }

    IEnumerator GetTexture()
    {
        // Images are fetched one at a time, because each yield waits for a download to finish
        // before the next child starts. A failed request leaves that RawImage's texture as it was.
        // prefab_Url must already hold one entry per child, which FieldInfoToPrefab provides. When
        // img already has more entries than downNum, it is cleared instead.
        if (img.Count <= downNum)
        {
            for (int i = 0; i < this.gameObject.transform.childCount; i++)
            {
                img.Add(this.gameObject.transform.GetChild(i).GetChild(0).GetComponent<RawImage>());

                url.Add(prefab_Url[i]);
                UnityWebRequest www = UnityWebRequestTexture.GetTexture(url[i]);
                yield return www.SendWebRequest();

                if (www.result == UnityWebRequest.Result.Success)
                {
                    DownloadHandlerTexture handlerTexture = (DownloadHandlerTexture)www.downloadHandler;

                    img[i].texture = handlerTexture.texture;
                }
            }
        }

        else
        {
            img.Clear();
        }
    }
}
