/*
 * SceneSelected shows the optional Loading object, then after one second of scaled time loads the
 * named scene asynchronously, yielding each frame until it finishes.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;

public class SelectScene : MonoBehaviour
{
    public string scene;
    public GameObject Loading;

    public void SceneSelected()
    {
         if(Loading != null)
         Loading.SetActive(true);

        StartCoroutine(LoadSGScene());
    }

    private IEnumerator LoadSGScene()
    {
        yield return new WaitForSeconds(1);
        AsyncOperation asyncLoad = SceneManager.LoadSceneAsync(scene);
        while (!asyncLoad.isDone)
            yield return null;
    }

}
