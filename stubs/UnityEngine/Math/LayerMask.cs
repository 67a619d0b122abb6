// Stand-in for Unity's LayerMask (UnityEngine): layer bit mask and the layer-name table.
// The project's user layers (its TagManager) are not in the repository: the setting UNITY_LAYERS ("8=Ground,9=TreeLine",
// read at each lookup) names them; by default the layers the game's code names, Ground = 8 and TreeLine = 9.
namespace UnityEngine
{
    public partial struct LayerMask
    {
        static readonly string[] s_Names = CreateNames();

        static string[] CreateNames()
        {
            var names = new string[32];
            names[0] = "Default";
            names[1] = "TransparentFX";
            names[2] = "Ignore Raycast";
            names[4] = "Water";
            names[5] = "UI";
            return names;
        }

        const string DefaultUserLayers = "8=Ground,9=TreeLine";
        static string s_Applied;

        // Applies UNITY_LAYERS when it differs from the one applied last.
        static void ApplySetting()
        {
            string setting = System.Environment.GetEnvironmentVariable("UNITY_LAYERS") ?? DefaultUserLayers;
            if (setting == s_Applied) return;
            string[] names = CreateNames();
            foreach (string part in setting.Split(','))
            {
                int eq = part.IndexOf('=');
                if (eq > 0 && int.TryParse(part.Substring(0, eq).Trim(), out int layer) && layer >= 8 && layer < 32)
                    names[layer] = part.Substring(eq + 1).Trim();
            }
            System.Array.Copy(names, s_Names, 32);
            s_Applied = setting;
        }

        int m_Mask;

        public int value { get { return m_Mask; } set { m_Mask = value; } }

        public static implicit operator int(LayerMask mask) { return mask.m_Mask; }
        public static implicit operator LayerMask(int intVal) { LayerMask mask; mask.m_Mask = intVal; return mask; }

        internal static void Define(int layer, string name)
        {
            lock (s_Names) { ApplySetting(); s_Names[layer] = string.IsNullOrEmpty(name) ? null : name; }
        }

        public static string LayerToName(int layer)
        {
            if (layer < 0 || layer > 31) return "";
            lock (s_Names) { ApplySetting(); return s_Names[layer] ?? ""; }
        }

        public static int NameToLayer(string layerName)
        {
            if (string.IsNullOrEmpty(layerName)) return -1;
            lock (s_Names)
            {
                ApplySetting();
                for (int i = 0; i < 32; i++)
                    if (s_Names[i] == layerName) return i;
            }
            return -1;
        }

        public static int GetMask(params string[] layerNames)
        {
            if (layerNames == null) return 0;
            int mask = 0;
            foreach (string name in layerNames)
            {
                int layer = NameToLayer(name);
                if (layer != -1) mask |= 1 << layer;
            }
            return mask;
        }
    }
}
