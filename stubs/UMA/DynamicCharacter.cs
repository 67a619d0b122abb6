// Stand-in for UMA's DynamicCharacterSystem (UMA asset-store package): the avatar component (race, DNA, wardrobe
// slots, recipe strings) and the library of wardrobe recipes by race and slot. Plain: no mesh is built; a build
// raises CharacterCreated with the avatar's UMAData.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

namespace UMA.CharacterSystem
{
    // The recipe library: race → slot → recipes.
    public class DynamicCharacterSystem : MonoBehaviour
    {
        public Dictionary<string, Dictionary<string, List<UMATextRecipe>>> Recipes =
            new Dictionary<string, Dictionary<string, List<UMATextRecipe>>>();

        public void AddRecipe(UMATextRecipe recipe)
        {
            foreach (string race in recipe.compatibleRaces)
            {
                if (!Recipes.TryGetValue(race, out var slots))
                    Recipes[race] = slots = new Dictionary<string, List<UMATextRecipe>>();
                if (!slots.TryGetValue(recipe.wardrobeSlot, out var list))
                    slots[recipe.wardrobeSlot] = list = new List<UMATextRecipe>();
                if (!list.Contains(recipe)) list.Add(recipe);
            }
        }

        public UMATextRecipe GetRecipe(string name)
        {
            foreach (var race in Recipes.Values)
                foreach (var slot in race.Values)
                    foreach (var r in slot)
                        if (r != null && r.name == name) return r;
            return null;
        }
    }

    public class DynamicCharacterAvatar : MonoBehaviour
    {
        [Serializable]
        public class RaceSetter
        {
            public string name = "";
            public RaceData racedata;
        }

        // The DNA names the avatar's race carries (the human race's body names).
        public static readonly string[] DefaultDnaNames =
        {
            "height", "headSize", "armLength", "forearmLength", "handsSize", "feetSize", "legsSize",
            "upperMuscle", "lowerMuscle", "upperWeight", "lowerWeight", "belly", "waist",
            "muscleUpper", "muscleLower", "weightUpper", "weightLower",
        };

        public RaceSetter activeRace = new RaceSetter();
        public UMAData umaData;
        public UMADataEvent CharacterCreated = new UMADataEvent();
        public UMADataEvent CharacterUpdated = new UMADataEvent();
        public DynamicCharacterSystem context;

        // slot → recipe worn there
        public Dictionary<string, UMATextRecipe> WardrobeRecipes = new Dictionary<string, UMATextRecipe>();
        readonly List<string> appliedCollections = new List<string>();
        UMADnaBase dnaValues;

        // The avatar's shared colours by name (Eyes, Skin, Hair …).
        public Dictionary<string, Color> ActiveColors = new Dictionary<string, Color>();

        public void SetColor(string name, Color color)
        {
            ActiveColors[name] = color;
            if (umaData != null) umaData.isTextureDirty = true;
        }

        // Applies the colours set so far: the avatar is updated with dirty textures.
        public void UpdateColors(bool triggerDirtyUpdate = false)
        {
            if (umaData == null) umaData = GetComponent<UMAData>() ?? gameObject.AddComponent<UMAData>();
            umaData.isTextureDirty = false;
            if (triggerDirtyUpdate) CharacterUpdated.Invoke(umaData);
        }

        UMADnaBase Dna
        {
            get
            {
                if (dnaValues == null) dnaValues = new UMADnaBase(DefaultDnaNames);
                return dnaValues;
            }
        }

        public Dictionary<string, DnaSetter> GetDNA()
        {
            var d = new Dictionary<string, DnaSetter>();
            string[] names = Dna.Names;
            for (int i = 0; i < names.Length; i++) d[names[i]] = new DnaSetter(names[i], i, Dna);
            return d;
        }

        public void SetSlot(UMATextRecipe recipe)
        {
            if (recipe == null) return;
            WardrobeRecipes[recipe.wardrobeSlot] = recipe;
            // The recipe hides the slots it suppresses.
            foreach (string s in recipe.suppressWardrobeSlots) WardrobeRecipes.Remove(s);
        }

        public void ClearSlot(string slot) => WardrobeRecipes.Remove(slot);

        public void ClearSlots()
        {
            WardrobeRecipes.Clear();
            appliedCollections.Clear();
        }

        public UMAWardrobeCollection GetWardrobeCollection(string name)
        {
            foreach (var r in WardrobeRecipes.Values)
                if (r is UMAWardrobeCollection c && (c.name == name || c.DisplayValue == name)) return c;
            return null;
        }

        public bool IsCollectionApplied(string name, bool checkRace) => appliedCollections.Contains(name);

        public void BuildCharacter(bool restoreDNA = true, bool skipBundleCheck = false, bool useBundleParameter = false)
        {
            if (umaData == null) umaData = GetComponent<UMAData>() ?? gameObject.AddComponent<UMAData>();
            umaData.isMeshDirty = umaData.isShapeDirty = umaData.isTextureDirty = false;
            // Every call raises CharacterCreated at once, ignores all three arguments and
            // generates nothing. In UMA the build is handed to the generator, and CharacterCreated
            // fires only after the character's first generation finishes.
            CharacterCreated.Invoke(umaData);
        }

        public void ForceUpdate(bool DnaDirty, bool TextureDirty = false, bool MeshDirty = false)
        {
            if (umaData == null) umaData = GetComponent<UMAData>() ?? gameObject.AddComponent<UMAData>();
            // The three dirty flags are ignored and CharacterUpdated is raised at once. In UMA the
            // flags mark which of DNA, textures and mesh the generator rebuilds, and the event
            // comes after that rebuild.
            CharacterUpdated.Invoke(umaData);
        }

        [Serializable]
        class RecipeSlot { public string slot; public string recipe; }
        [Serializable]
        class RecipeDna { public string name; public float value; }
        [Serializable]
        class RecipeString
        {
            public string race;
            public List<RecipeSlot> wardrobeSet = new List<RecipeSlot>();
            public List<RecipeDna> dna = new List<RecipeDna>();
        }

        // Loads a recipe string: race, DNA values, and the worn recipes found in the recipe library.
        public void LoadFromRecipeString(string recipeString)
        {
            if (string.IsNullOrEmpty(recipeString)) return;
            var rs = JsonUtility.FromJson<RecipeString>(recipeString);
            if (rs == null) return;
            if (!string.IsNullOrEmpty(rs.race)) activeRace.name = rs.race;
            string[] names = Dna.Names;
            foreach (var d in rs.dna)
            {
                int i = Array.IndexOf(names, d.name);
                if (i >= 0) Dna.SetValue(i, d.value);
            }
            var lib = context != null ? context : FindFirstObjectByType<DynamicCharacterSystem>();
            foreach (var s in rs.wardrobeSet)
            {
                var r = lib != null ? lib.GetRecipe(s.recipe) : null;
                if (r != null) WardrobeRecipes[s.slot] = r;
            }
            BuildCharacter();
        }
    }
}
