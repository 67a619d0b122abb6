using System.Collections.Generic;
using UnityEngine;

namespace UMA.CharacterSystem.Examples
{
    /// <summary>
    /// One wardrobe slot's dropdown: turns the picked option into a recipe index and hands it to AvatarWardrobe.
    /// recipeIds maps (option index - 1) to the index in the race's recipe list for the slot (-1 = None); it is
    /// filled by AvatarWardrobe.SetUpWardrobeDropdowns when items are sorted. Unsorted, option i + 1 is recipe i.
    /// The WardrobeCollection dropdown has "Dummy" at 0 and "Remove All" at 1, so collection i is option i + 2.
    /// </summary>
    public class CSWardrobeSlotChangerDD : MonoBehaviour
    {
        public AvatarWardrobe customizerScript;
        public string wardrobeSlotToChange;
        public Dictionary<int, float> recipeIds = new Dictionary<int, float>();

        public void ChangeWardrobeSlot(int slotNumber)
        {
            if (customizerScript == null) return;
            if (wardrobeSlotToChange == "WardrobeCollection")
            {
                // Dummy 는 아무것도 하지 않는다
                if (slotNumber == 0) return;
                customizerScript.SetSlot(wardrobeSlotToChange, slotNumber == 1 ? -1f : slotNumber - 2, slotNumber);
                return;
            }
            float recipeNumber;
            if (!recipeIds.TryGetValue(slotNumber - 1, out recipeNumber))
                recipeNumber = slotNumber - 1;
            customizerScript.SetSlot(wardrobeSlotToChange, recipeNumber, slotNumber);
        }
    }
}
