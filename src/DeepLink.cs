/*
 * Parses deep-link URLs and queries a remote wallet service for the user whose uid is read from
 * the FbManager scene object. The two request coroutines report only through the public success
 * and fail flags. They set these flags to true and never clear them, so a caller starts a request,
 * waits on the flags and resets them itself before the next request. OnDeepLinkActivated reads the
 * query string, stores any wallet address in a static field and loads the Main scene when the link
 * names it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using TalvaTo;
using UnityEngine.SceneManagement;
using UnityEngine.Networking;
using Newtonsoft.Json;

public class DeepLink : MonoBehaviour
{
    string m_target_android_package_name = "com.beldarel.talvato_companion";
    string m_android_playstore_url = "https://play.google.com/store/apps/details?id=com.beldarel.talvato_companion";

    /// <summary>
    /// Static, so an address parsed from a link is shared by every instance and is still there
    /// after a scene load.
    /// </summary>
    public static string m_wallet_address = "0x0000000000000000000000000000000000000000";

    [Serializable]
    public class Data
    {
        public string WalletAddress;
        public string UserID;
        public string Name;
    }

    [Serializable]
    public class WalletAddressData
    {
        public string WalletAddress;
    }
    
    public string deeplinkURL;

    public bool success;
    public bool fail;

    public string walletAddress;

    void Awake()
    {
    }

    public void CallWallet(string userid)
    {
        StartCoroutine(RequestSearchDappUsers());
    }
    
    // 지갑이 없을 경우 InsertDapp으로 보낸다.
    public void InsertWalletAddress(string address)
    {
        StartCoroutine(RequestInsertDappUsers(address));
    }
    
    /// <summary>
    /// The time limit is measured in scaled game time, so the 10 seconds stretch when
    /// Time.timeScale is lowered. On timeout the request is aborted and neither flag is set, which
    /// leaves a waiting caller without a result.
    /// </summary>
    public IEnumerator RequestSearchDappUsers()
    {
        var url = "https://token.wallet-api.example/GetWalletAddress/" + GameObject.Find("FbManager").GetComponent<FbManager>().uid;
        
        using (UnityWebRequest webRequest = UnityWebRequest.Get(url))
        {
            var startTime = Time.time;
            webRequest.SendWebRequest();
            
            while (!webRequest.isDone)
            {
                if (Time.time - startTime > 10f)
                {
                    webRequest.Abort();
                    yield break;
                }
                yield return null;
            }
            
            if(webRequest.result == UnityWebRequest.Result.ConnectionError || webRequest.result == UnityWebRequest.Result.ProtocolError )
            {
                fail = true;
            }
            else
            {
                // The body is read as a JSON string literal, for example a quoted address. A null
                // or empty string counts as failure.
                string value = JsonConvert.DeserializeObject<string>(webRequest.downloadHandler.text);

                if (!string.IsNullOrEmpty(value))
                {
                    walletAddress = value;
                    success = true;
                }
                else
                {
                    fail = true;
                }
            }
        }
    }

    void MoveToDApp(string userid, string wallet_address)
    {
    }
    
    public IEnumerator RequestInsertDappUsers(string wallet_address)
    {
        // The address, uid and nickname become three path segments in that order.
        var url = "https://token.wallet-api.example/InsertDappUsers/" + wallet_address + "/" + GameObject.Find("FbManager").GetComponent<FbManager>().uid + "/" + GameObject.Find("FbManager").GetComponent<FbManager>().nickname;
        using (UnityWebRequest webRequest = UnityWebRequest.Get(url))
        {
            var startTime = Time.time;
            webRequest.SendWebRequest();
            
            while (!webRequest.isDone)
            {
                if (Time.time - startTime > 10f)
                {
                    webRequest.Abort();
                    yield break;
                }
                yield return null;
            }
            
            if(webRequest.result == UnityWebRequest.Result.ConnectionError || webRequest.result == UnityWebRequest.Result.ProtocolError )
            {
                fail = true;
            }
            else
            {
                // success
                if (webRequest.downloadHandler.text.Contains($"DAppUser updated successfully"))
                {
                    success = true;
                }
                else
                {
                    fail = true;
                }
            }
        }
    }

    void OnDeepLinkActivated(string url)
    {
        deeplinkURL = url;

        // Example: for app-link?Main&wallet_address=ab12 the query splits into Main and
        // wallet_address=ab12, so main becomes Main, the static address becomes ab12 and the Main
        // scene loads. A URL without '?' stops here, after deeplinkURL has been recorded.
        var us = url.Split('?');
        if (us.Length == 1) return;

        var ss = us[1].Split('&');

        string main = null;
        
        foreach (var s in ss)
        {
            // Matching is by prefix, so any parameter that starts with Main counts, with or
            // without a value.
            if (s.StartsWith("Main"))
            {
                main = s;
            }
            else if (s.StartsWith("wallet_address"))
            {
                // Keeps only the text after the first '=' and before any second '='.
                m_wallet_address = s.Split('=')[1];
            }
        }
        
        if (!string.IsNullOrEmpty(main) && !string.IsNullOrEmpty(m_wallet_address))
        {
            SceneManager.LoadScene("Main");
        }

        Debug.Log($"URL:{url}");
    }
}
