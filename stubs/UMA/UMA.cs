// Stand-in for UMA (Unity Multipurpose Avatar, asset-store package): the avatar's data (UMAData), its DNA
// (UMADnaBase), wardrobe recipes (UMATextRecipe) and race data. No meshes are generated: the values the game sets
// are kept, and a build raises the creation event with the avatar's UMAData.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

namespace UMA
{
    // The avatar's generated data: the renderers the build produced.
    public class UMAData : MonoBehaviour
    {
        readonly List<SkinnedMeshRenderer> renderers = new List<SkinnedMeshRenderer>();

        // Set while a build is pending; the avatar clears them when its build is done.
        public bool isMeshDirty;
        public bool isShapeDirty;
        public bool isTextureDirty;

        public int rendererCount => renderers.Count;

        public SkinnedMeshRenderer[] GetRenderers() => renderers.ToArray();

        public void SetRenderers(SkinnedMeshRenderer[] list)
        {
            renderers.Clear();
            if (list != null) renderers.AddRange(list);
        }
    }

    [Serializable]
    public class UMADataEvent : UnityEvent<UMAData> { }

    // A named set of DNA values between 0 and 1.
    public class UMADnaBase
    {
        readonly List<string> names = new List<string>();
        readonly List<float> values = new List<float>();

        public string[] Names => names.ToArray();

        public UMADnaBase(params string[] dnaNames)
        {
            foreach (string n in dnaNames) { names.Add(n); values.Add(0.5f); }
        }

        public float GetValue(int idx) => values[idx];
        public void SetValue(int idx, float value) => values[idx] = value;
    }

    // One DNA entry of an avatar: reads and writes its value in the owning UMADnaBase.
    public class DnaSetter
    {
        public string Name;
        public int OwnerIndex;
        public UMADnaBase Owner;

        public DnaSetter(string name, int index, UMADnaBase owner)
        {
            Name = name; OwnerIndex = index; Owner = owner;
        }

        public float Get() => Owner.GetValue(OwnerIndex);
        public void Set(float value) => Owner.SetValue(OwnerIndex, Mathf.Clamp01(value));
    }

    // Thumbnails of a race's wardrobe slots.
    [Serializable]
    public class RaceThumbnails
    {
        [Serializable]
        public class WardrobeSlotThumb
        {
            public string thumbIsFor;
            public Sprite thumb;
        }

        public Sprite fallbackThumb;
        public List<WardrobeSlotThumb> thumbnails = new List<WardrobeSlotThumb>();

        public Sprite GetThumbFor(string slot)
        {
            foreach (var t in thumbnails)
                if (t.thumbIsFor == slot && t.thumb != null) return t.thumb;
            return fallbackThumb;
        }
    }

    public class RaceData : ScriptableObject
    {
        public string raceName;
        public List<string> wardrobeSlots = new List<string>();
        public List<string> backwardsCompatibleWith = new List<string>();
        public RaceThumbnails raceThumbnails = new RaceThumbnails();

        // A race is cross-compatible with a recipe's races when any of them is this race or one it is
        // backwards compatible with.
        public bool IsCrossCompatibleWith(List<string> races)
        {
            if (races == null) return false;
            foreach (string r in races)
                if (r == raceName || backwardsCompatibleWith.Contains(r)) return true;
            return false;
        }
    }

    // A wardrobe item: the slot it goes in, the races it fits and the slots it hides.
    public class UMATextRecipe : ScriptableObject
    {
        public string DisplayValue = "";
        public string wardrobeSlot = "";
        public List<string> compatibleRaces = new List<string>();
        public List<string> suppressWardrobeSlots = new List<string>();
        public Sprite defaultThumb;
        public Dictionary<string, Sprite> raceThumbs = new Dictionary<string, Sprite>();

        public Sprite GetWardrobeRecipeThumbFor(string race)
        {
            if (race != null && raceThumbs.TryGetValue(race, out Sprite s) && s != null) return s;
            return defaultThumb;
        }
    }

    // A set of recipes applied together.
    public class UMAWardrobeCollection : UMATextRecipe
    {
    }
}
