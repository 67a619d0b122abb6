// Stand-in for Unity's SceneManagement. Scenes are not written: loading a scene by name or index
// unloads what is not DontDestroyOnLoad and raises the events; the new scene starts empty.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene : IEquatable<Scene>
    {
        internal static readonly Scene DontDestroyOnLoadScene = new Scene("DontDestroyOnLoad", -1, -1);
        readonly string m_Name; readonly int m_Index; readonly int m_Handle;
        internal Scene(string name, int index, int handle) { m_Name = name; m_Index = index; m_Handle = handle; }
        public string name => m_Name;
        public int buildIndex => m_Index;
        public int handle => m_Handle;
        public string path => m_Name == null ? "" : "Assets/Scenes/" + m_Name + ".unity";
        public bool isLoaded => m_Name != null;
        public bool IsValid() => m_Name != null;
        public int rootCount => GetRootGameObjects().Length;
        public GameObject[] GetRootGameObjects() { Scene s = this; return GameObject.s_All.Where(g => Object.IsAlive(g) && g.transform.parent == null && g.scene == s).ToArray(); }
        public bool Equals(Scene o) => m_Handle == o.m_Handle;
        public override bool Equals(object o) => o is Scene s && Equals(s);
        public override int GetHashCode() => m_Handle;
        public static bool operator ==(Scene a, Scene b) => a.m_Handle == b.m_Handle;
        public static bool operator !=(Scene a, Scene b) => a.m_Handle != b.m_Handle;
    }

    public static class SceneManager
    {
        /// <summary>Scene names by build index; a setting UNITY_SCENES (comma-separated) names them, else any name loads.</summary>
        static readonly List<string> s_Build = (Environment.GetEnvironmentVariable("UNITY_SCENES") ?? "Main").Split(',').ToList();
        static Scene s_Active = new Scene(s_Build[0], 0, 1);
        static int s_NextHandle = 2;

        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;
        public static event Action<Scene, Scene> activeSceneChanged;

        /// <summary>
        /// Always 1 in this stub, since an additive load adds no scene; Unity counts every loaded
        /// scene.
        /// </summary>
        public static int sceneCount => 1;
        public static int sceneCountInBuildSettings => s_Build.Count;
        public static Scene GetActiveScene() => s_Active;
        /// <summary>
        /// The index is ignored and the active scene comes back, whereas Unity returns the scene at
        /// that index and throws when it is out of range.
        /// </summary>
        public static Scene GetSceneAt(int index) => s_Active;
        public static Scene GetSceneByName(string name) => s_Active.name == name ? s_Active : default;
        /// <summary>
        /// The active scene never changes here: this is true only when the scene given already is
        /// the active one, whereas Unity makes any loaded scene active.
        /// </summary>
        public static bool SetActiveScene(Scene scene) => scene == s_Active;

        internal static void ResetScenes() { s_Active = new Scene(s_Build[0], 0, s_NextHandle++); }
        internal static void LoadFirstScene()
        {
            Time.LevelLoaded();
            sceneLoaded?.Invoke(s_Active, LoadSceneMode.Single);
            activeSceneChanged?.Invoke(default, s_Active);
        }

        public static void LoadScene(int sceneBuildIndex) => LoadScene(sceneBuildIndex >= 0 && sceneBuildIndex < s_Build.Count ? s_Build[sceneBuildIndex] : "Scene" + sceneBuildIndex, LoadSceneMode.Single);
        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);
        /// <summary>
        /// The load finishes within this call, while Unity completes a LoadScene in the next frame.
        /// A name missing from the build list still loads here, with build index -1, where Unity
        /// logs an error and loads nothing.
        /// </summary>
        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            Scene old = s_Active;
            int index = s_Build.IndexOf(sceneName);
            var next = new Scene(sceneName, index, s_NextHandle++);
            // An additive load only raises sceneLoaded here; the new scene is not kept, so no
            // lookup finds it, while Unity keeps it loaded beside the others.
            if (mode == LoadSceneMode.Single)
            {
                foreach (GameObject g in old.GetRootGameObjects()) g.DestroyNow();
                sceneUnloaded?.Invoke(old);
                s_Active = next;
                foreach (GameObject g in GameObject.s_All) if (g.m_Scene == old) g.m_Scene = next;
                Time.LevelLoaded();
                sceneLoaded?.Invoke(next, mode);
                activeSceneChanged?.Invoke(old, next);
            }
            else sceneLoaded?.Invoke(next, mode);
        }
        public static AsyncOperation LoadSceneAsync(string sceneName) => LoadSceneAsync(sceneName, LoadSceneMode.Single);
        /// <summary>
        /// The scene is loaded before this returns, so the operation is already done; Unity loads
        /// in the background over several frames.
        /// </summary>
        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex) { LoadScene(sceneBuildIndex); return new AsyncOperation { isDone = true }; }
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode) { LoadScene(sceneName, mode); return new AsyncOperation { isDone = true }; }
    }
}
