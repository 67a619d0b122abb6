using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Finds objects in the loaded game scenes, the DontDestroyOnLoad ones included, so that a
/// component living in another scene still finds the sensor, the club and the swing system.
/// </summary>
public static class FindRealScene
{
    /// <summary>The first active object with the name, or null.</summary>
    public static GameObject FindObjectToRealScene(string name)
    {
        GameObject found = GameObject.Find(name);
        if (found != null)
            return found;
        // An inactive object is still looked up through every loaded scene's roots.
        for (int i = 0; i < SceneManager.sceneCount; i++)
        {
            Scene scene = SceneManager.GetSceneAt(i);
            if (!scene.isLoaded)
                continue;
            foreach (GameObject root in scene.GetRootGameObjects())
            {
                Transform t = FindChild(root.transform, name);
                if (t != null)
                    return t.gameObject;
            }
        }
        return null;
    }

    /// <summary>The first object carrying the tag, or null when none does.</summary>
    public static GameObject FindObjectWithTagToRealScene(string tag)
    {
        GameObject[] tagged = GameObject.FindGameObjectsWithTag(tag);
        if (tagged != null && tagged.Length > 0)
            return tagged[0];
        return null;
    }

    static Transform FindChild(Transform parent, string name)
    {
        if (parent.name == name)
            return parent;
        for (int i = 0; i < parent.childCount; i++)
        {
            Transform t = FindChild(parent.GetChild(i), name);
            if (t != null)
                return t;
        }
        return null;
    }
}
