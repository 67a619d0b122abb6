/*
 * Builds and drives a wardrobe UI for a DynamicCharacterAvatar, filled from
 * characterSystem.Recipes for the avatar's active race. It can show one Dropdown per wardrobe
 * slot, or a scrolling grid of item tiles for a single slot. Ownership lives in boughtItems, which
 * is seeded from startItemList on enable and merged from fbmanager; priceTable maps display names
 * to prices. Both steer which recipes are listed, how they are labelled and whether a tile is
 * marked bought. Dropdowns register CSWardrobeSlotChangerDD.ChangeWardrobeSlot as their value
 * handler, and each holder keeps a recipeIds map between sorted dropdown positions and recipe-list
 * indices. SetSlot and SetSelectedSlot equip a recipe by recipe-list index, or clear the slot for
 * a negative index, then rebuild the avatar; SetSlot also rebuilds every dropdown.
 */
using System.Collections;
using System.Collections.Generic;
using UMA;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using System.Linq;
using System;
using System.Text;


namespace UMA.CharacterSystem.Examples
{

    /// <summary>
    /// The dropdown view and the item grid share wardrobeDropdownPanel, and its activeSelf is the
    /// open/closed flag that every toggle method tests first.
    /// </summary>
    public class AvatarWardrobe : MonoBehaviour
    {
        public GameObject wardrobeDropdownPanel;
        /// <summary>
        /// Slot names in the order their dropdowns are created when wardrobeSortOn is set; in that
        /// mode a slot missing from the list gets no dropdown.
        /// </summary>
        public List<string> wardrobeSortOptions = new List<string>();

        [Tooltip("If set, ONLY the wardrobe slots specified have controls generated. TIP: you can limit this restriction to a race by prefixing the racename to the wardrobe slot name eg ToonFemale:Face")]
        public List<string> limitWardrobeOptions = new List<string>();

        [Tooltip("If set, this prevents the SPECIFIED controls from being generated. TIP: you can limit this restriction to a race by prefixing the racename to the wardrobe slot name eg ToonFemale:Face")]
        public List<string> hideWardrobeOptions = new List<string>();

        public GameObject wardrobeItemPrefab;

        public GameObject wardrobeDropdownPrefab;

        public DynamicCharacterAvatar Avatar;

        public DynamicCharacterSystem characterSystem;

        /// <summary>
        /// Scratch map reused per slot in SetUpWardrobeDropdowns. It is keyed by recipe
        /// DisplayValue, so entries come out sorted by name, and a second recipe with the same
        /// DisplayValue is dropped.
        /// </summary>
        private SortedList list = new SortedList();

        /// <summary>
        /// Read as BuyableList and priceList, which are paired by index, and as BoughtList.
        /// </summary>
        public FbManager fbmanager;

        /// <summary>
        /// Display names added to boughtItems on every OnEnable.
        /// </summary>
        public string[] startItemList;

        /// <summary>
        /// Owned items keyed by recipe DisplayValue; every ownership and price check in this class
        /// compares DisplayValue, not the asset name.
        /// </summary>
        public HashSet<string> boughtItems = new HashSet<string>();
        /// <summary>
        /// Shared buffer for price labels, emptied before each use.
        /// </summary>
        private StringBuilder stringBuilder = new StringBuilder();

        public string[] BoughtItems
        {
            get
            {
                // Copies the set into a new array in the set's enumeration order, so the order
                // carries no meaning and editing the array leaves the set unchanged.
                string[] bought = new string[boughtItems.Count];
                HashSet<string>.Enumerator hashs = boughtItems.GetEnumerator();
                int i = 0;
                while(hashs.MoveNext())
                {
                    bought[i] = hashs.Current;
                    i++;
                }
                return bought;
            }
            set
            {
                // Replaces rather than merges: previously owned items, including startItemList
                // entries, are dropped until the next OnEnable adds those back.
                boughtItems.Clear();
                for(int i = 0; i < value.Length; i++)
                {
                    if (!boughtItems.Contains(value[i]))
                    {
                        boughtItems.Add(value[i]);
                    }
                }
            }
        }



        /// <summary>
        /// Maps DisplayValue to price. Readers unbox with (int), so each stored value must be a
        /// boxed int. A priced item that is not in boughtItems is what the item grid offers as
        /// unowned.
        /// </summary>
        public Hashtable priceTable = new Hashtable();

        /// <summary>
        /// Pairs fbmanager.BuyableList[i] with fbmanager.priceList[i], so priceList must be at
        /// least as long as BuyableList. A name already present keeps its first price, and the
        /// table is never cleared, so calling again only adds new names.
        /// </summary>
        public void SetPriceTable()
        {
            for (int i = 0; i < fbmanager.BuyableList.Length; i++)
            {
                if (!priceTable.Contains(fbmanager.BuyableList[i]))
                {
                    priceTable.Add(fbmanager.BuyableList[i], fbmanager.priceList[i]);
                }
            }
        }

        /// <summary>
        /// Merges fbmanager.BoughtList into boughtItems without removing anything already owned.
        /// </summary>
        public void SetBoughtItem()
        {
            for(int i = 0; i<fbmanager.BoughtList.Length;i++)
            {
                if(!boughtItems.Contains(fbmanager.BoughtList[i]))
                {
                    boughtItems.Add(fbmanager.BoughtList[i]);
                }
            }
        }
        
        public void AddBoughtItem(string newItem)
        {
            if (!boughtItems.Contains(newItem))
                boughtItems.Add(newItem);
        }

        public bool OnlyBoughtItem { set => onlyBoughtItem = value; }

        /// <summary>
        /// Runs on every enable and re-adds the starting items; items that came from other sources
        /// stay.
        /// </summary>
        void OnEnable()
        {
            for (int i = 0; i < startItemList.Length; i++)
            {
                if (!boughtItems.Contains(startItemList[i]))
                    boughtItems.Add(startItemList[i]);
            }
        }

        /// <summary>
        /// When true, SetUpWardrobeDropdowns sorts each slot's recipes by name, applies the bought
        /// filters and price labels, and fills recipeIds. When false, it lists recipes in their
        /// stored order after a 'None' entry.
        /// </summary>
        public bool itemSortOn = true;
        /// <summary>
        /// When true, dropdowns are created only for slots in the sort list, in its order. When
        /// false, one is created for every collected slot, in collection order.
        /// </summary>
        public bool wardrobeSortOn = true;
        /// <summary>
        /// Only the sorted dropdown branch reads these two flags. onlyBoughtItem is tested first,
        /// so with both set only owned items are shown.
        /// </summary>
        public bool onlyBoughtItem = false;
        public bool onlyDidntBoughtItem = false;
        /// <summary>
        /// In dropdowns the price is appended to the name, e.g. 'Cap(120P)'; in the item grid it
        /// replaces the label of unowned tiles, e.g. '(120P)'.
        /// </summary>
        public bool displayPrice = false;

        /// <summary>
        /// Toggles the item grid for one slot. If the panel is open, it empties the scroll content
        /// and closes it; otherwise it fills the content with tiles for the slot named by selected
        /// and opens it. Tiles come in this order: an optional 'None' tile, then owned recipes,
        /// then unowned but priced recipes. A recipe that is neither owned nor priced gets no tile.
        /// </summary>
        public void InitializeWardrobeItems(string selected)
        {
            if (wardrobeDropdownPanel.activeSelf)
            {
                GameObject CloseContentPanel = wardrobeDropdownPanel.GetComponent<ScrollRect>().content.gameObject;
                if (CloseContentPanel.transform.childCount > 0)
                {
                    // Unity's Destroy takes effect after the current update, so children keep
                    // their indices while the loop walks a count taken beforehand.
                    int childCount = CloseContentPanel.transform.childCount;
                    for (int i = 0; i < childCount; i++)
                    {
                        Destroy(CloseContentPanel.transform.GetChild(i).gameObject);
                    }

                }
                wardrobeDropdownPanel.SetActive(false);
                return;
            }

            // Recorded so SetSelectedSlot knows which slot a later pick refers to.
            selectedSlot = selected;
            String activeRace = Avatar.activeRace.name;
            UMATextRecipe tempTextRecipe = null;
            List<UMATextRecipe> boughtSlot = new List<UMATextRecipe>();
            List<UMATextRecipe> nonBoughtSlot = new List<UMATextRecipe>();
            // Scans every slot of the race for the key equal to selected and splits its recipes; a
            // recipe that is both owned and priced goes to the owned group.
            foreach (KeyValuePair<string, List<UMATextRecipe>> slot in characterSystem.Recipes[activeRace])
            {
                if (slot.Key == selected)
                {
                    foreach (UMATextRecipe recipe in slot.Value)
                    {
                        tempTextRecipe = recipe;
                        if (boughtItems.Contains(tempTextRecipe.DisplayValue))
                        {
                            boughtSlot.Add(tempTextRecipe);
                        } else if (priceTable.ContainsKey(tempTextRecipe.DisplayValue))
                        {
                            nonBoughtSlot.Add(tempTextRecipe);
                        }
                        
                    }
                    
                }
            }

            // Indices into this copy are what ClothInfo.index stores, and they match the indices
            // SetSelectedSlot reads from characterSystem.Recipes for the same race and slot.
            List<UMATextRecipe> recipeList = new List<UMATextRecipe>(characterSystem.Recipes[activeRace][selected]);
            List<UMATextRecipe>.Enumerator enumer = boughtSlot.GetEnumerator();
            UMATextRecipe temp;
            GameObject contentPanel = wardrobeDropdownPanel.GetComponent<ScrollRect>().content.gameObject;
            // Only these three slot names get a 'None' tile. Its index is -1, the same negative
            // value that makes SetSelectedSlot clear the slot.
            if (selected == "Hat" || selected == "Glove" || selected == "Accessories")
            {

                GameObject newItem = GameObject.Instantiate(wardrobeItemPrefab);
                newItem.transform.SetParent(contentPanel.transform, false);

                ClothInfo clothinfo = newItem.GetComponent<ClothInfo>();
                if (clothinfo != null)
                {
                    clothinfo.clothName = "None";
                    clothinfo.bought = true;
                    clothinfo.index = -1;

                }

                // images[1] is the second Image in GetComponentsInChildren order. The prefab needs
                // at least two Images, because an index past the end throws instead of returning
                // null.
                Image[] images = newItem.GetComponentsInChildren<Image>();
                if (images[1] != null)
                {
                    Sprite sprite;
                    sprite = Avatar.activeRace.racedata.raceThumbnails.GetThumbFor(selected);
                    images[1].sprite = sprite;
                    RectTransform rectTransform;
                    rectTransform = images[1].rectTransform;

                    // Scales the thumbnail to a fixed height of 95 and keeps its aspect ratio; a
                    // 128x64 sprite gives width 95*(128/64)=190 and height 95.
                    var size = Vector2.zero;
                    size.x = images[1].sprite.rect.width;
                    size.y = images[1].sprite.rect.height;
                    size.x = 95 * (size.x / size.y);
                    size.y = 95;
                    rectTransform.sizeDelta = size;

                }

                // The None tile counts as owned, so its lock and buy controls are hidden.
                newItem.transform.Find("Lock").gameObject.SetActive(false);
                newItem.transform.Find("BuyButton").gameObject.SetActive(false);


            }

            // Owned tiles still receive clothPrice when priced; they are marked bought, and their
            // Lock and BuyButton are hidden.
            while (enumer.MoveNext())
            {
                    temp = enumer.Current;

                    GameObject newItem = GameObject.Instantiate(wardrobeItemPrefab);
                    newItem.transform.SetParent(contentPanel.transform, false);
                    ClothInfo clothinfo = newItem.GetComponent<ClothInfo>();
                    if (clothinfo != null)
                    {
                        clothinfo.clothName = temp.DisplayValue;
                        if (priceTable.ContainsKey(temp.DisplayValue))
                        {
                            clothinfo.clothPrice = (int)priceTable[temp.DisplayValue];
                        }

                        clothinfo.bought = true;
                        clothinfo.index = recipeList.IndexOf(temp);
                    }
                Image[] images = newItem.GetComponentsInChildren<Image>();
                if (images[1] != null)
                {
                    images[1].sprite = temp.GetWardrobeRecipeThumbFor(activeRace);
                    RectTransform rectTransform;
                    rectTransform = images[1].rectTransform;

                    var size = Vector2.zero;
                    size.x = images[1].sprite.rect.width;
                    size.y = images[1].sprite.rect.height;
                    size.x = 95 * (size.x / size.y);
                    size.y = 95;
                    rectTransform.sizeDelta = size;
                }
                

                newItem.transform.Find("Lock").gameObject.SetActive(false);
                newItem.transform.Find("BuyButton").gameObject.SetActive(false);
                    Text text;

                    text = newItem.GetComponentInChildren<Text>();


                    // The tile object is named after the DisplayValue, or after the asset name
                    // when DisplayValue is empty.
                    newItem.name = (temp.DisplayValue != "") ? temp.DisplayValue : temp.name;
            }


            // Unowned tiles are marked bought = false, and Lock and BuyButton are left as the
            // prefab has them.
            enumer = nonBoughtSlot.GetEnumerator();
            while (enumer.MoveNext())
            {
                temp = enumer.Current;

                GameObject newItem = GameObject.Instantiate(wardrobeItemPrefab);
                newItem.transform.SetParent(contentPanel.transform, false);
                ClothInfo clothinfo = newItem.GetComponent<ClothInfo>();
                if (clothinfo != null)
                {
                    clothinfo.clothName = temp.DisplayValue;
                    if (priceTable.ContainsKey(temp.DisplayValue))
                    {
                        clothinfo.clothPrice = (int)priceTable[temp.DisplayValue];
                    }
                    clothinfo.bought = false;
                    clothinfo.index = recipeList.IndexOf(temp);
                }
                Image[] images = newItem.GetComponentsInChildren<Image>();
                if (images[1] != null)
                {
                    images[1].sprite = temp.GetWardrobeRecipeThumbFor(activeRace);
                    RectTransform rectTransform;
                    rectTransform = images[1].rectTransform;

                    var size = Vector2.zero;
                    size.x = images[1].sprite.rect.width;
                    size.y = images[1].sprite.rect.height;
                    size.x = 95 * (size.x / size.y);
                    size.y = 95;
                    rectTransform.sizeDelta = size;
                }
               
                Text text;

                text = newItem.GetComponentInChildren<Text>();



                newItem.name = (temp.DisplayValue != "") ? temp.DisplayValue : temp.name;
                if (text != null)
                {
                    // Only when displayPrice is set and the tile has a Text is the label
                    // overwritten with the price alone; a price of 120 yields '(120P)'.
                    if (displayPrice)
                    {
                        if (priceTable.ContainsKey(temp.DisplayValue))
                        {
                            stringBuilder.Remove(0, stringBuilder.Length);
                            int price = (int)priceTable[temp.DisplayValue];
                            stringBuilder.Append("(");
                            stringBuilder.Append(price);
                            stringBuilder.Append("P)");
                            text.text = stringBuilder.ToString();
                        }
                    }

                    
                }
            }
            // Opening only after every tile exists means the next call takes the close branch.
            wardrobeDropdownPanel.SetActive(true);
        }


        
        #region Wardrobe
        /// <summary>
        /// Same teardown as the close branch of InitializeWardrobeItems, without reopening; it does
        /// nothing when the panel is already inactive.
        /// </summary>
        public void OffWardrobeItems()
        {
            if (wardrobeDropdownPanel.activeSelf)
            {
                GameObject CloseContentPanel = wardrobeDropdownPanel.GetComponent<ScrollRect>().content.gameObject;
                if (CloseContentPanel.transform.childCount > 0)
                {
                    int childCount = CloseContentPanel.transform.childCount;
                    for (int i = 0; i < childCount; i++)
                    {
                        Destroy(CloseContentPanel.transform.GetChild(i).gameObject);
                    }

                }
                wardrobeDropdownPanel.SetActive(false);
            }
        }

        /// <summary>
        /// Stores the slot order in currentSortOptions, which SetSlot passes back in when it
        /// rebuilds the dropdowns after a change.
        /// </summary>
        public void ShowHideWardrobeDropdowns()
        {
            currentSortOptions = wardrobeSortOptions;
            ShowHideListDropdowns(wardrobeSortOptions);
        }

        /// <summary>
        /// Toggle for the dropdown view. Closing destroys the panel's direct children, which are
        /// the dropdown holders, rather than the scroll content the item grid clears, so the next
        /// open recreates every holder.
        /// </summary>
        public void ShowHideListDropdowns(List<string> list)
        {
            if (wardrobeDropdownPanel.activeSelf)
            {
                if (wardrobeDropdownPanel.transform.childCount > 0)
                {
                    int childCount = wardrobeDropdownPanel.transform.childCount;
                    for (int i = 0; i < childCount; i++)
                    {
                        Destroy(wardrobeDropdownPanel.transform.GetChild(i).gameObject);
                    }

                }

                wardrobeDropdownPanel.SetActive(false);
                return;
            }
            // Holders are created and configured before the panel becomes visible.
            SetUpWardrobeDropdowns(list);
            wardrobeDropdownPanel.SetActive(true);
        }

        public string selectedSlot;    // Dropdown's current page slot
        public bool trial;
        private List<string> currentSortOptions;
        string thisRace;
        /// <summary>
        /// Creates any missing holders, then checks each holder under the panel to decide whether
        /// it is shown. A shown holder gets its options refilled, the entry for what the avatar
        /// wears selected, and its handler rewired. This runs again after each SetSlot, so it must
        /// leave every dropdown matching the avatar's current recipes.
        /// </summary>
        public void SetUpWardrobeDropdowns(List<string> sortlist)
        {
            if (Avatar != null)
            {
                thisRace = Avatar.activeRace.name;
            }
            InitializeWardrobeDropDowns(sortlist);
            foreach (Transform childGO in wardrobeDropdownPanel.transform)
            {
                childGO.gameObject.SetActive(true);
                var thisDD = childGO.GetComponent<Dropdown>();
                thisDD.captionImage.overrideSprite = null;
                var wardrobeSlot = childGO.GetComponent<CSWardrobeSlotChangerDD>().wardrobeSlotToChange;
                CSWardrobeSlotChangerDD cswardrobeslot = childGO.GetComponent<CSWardrobeSlotChangerDD>();
                bool hidecheck = false;
                // A holder is shown when its slot is not hidden by plain or race-prefixed name, or
                // is listed in limitWardrobeOptions, and the race also has recipes for it. With
                // hide = ['Face'] and limit empty, Face is hidden; adding 'Face' to limit shows it
                // again.
                if (!hideWardrobeOptions.Contains(wardrobeSlot) && !hideWardrobeOptions.Contains(thisRace + ":" + wardrobeSlot))
                {
                    hidecheck = true;
                }
                if (limitWardrobeOptions.Contains(wardrobeSlot) || limitWardrobeOptions.Contains(thisRace + ":" + wardrobeSlot))
                {
                    hidecheck = true;
                }
                if (characterSystem.Recipes.ContainsKey(thisRace) && characterSystem.Recipes[thisRace].ContainsKey(wardrobeSlot) && hidecheck)
                {
                    thisDD.options.Clear();
                    if (wardrobeSlot == "WardrobeCollection")
                    {
                        SetUpWardrobeCollectionDropdown(childGO, thisDD);
                    }
                    else
                    {
                        // Handlers added in code are removed before the options and value change,
                        // so setting thisDD.value further down does not fire ChangeWardrobeSlot;
                        // the handler is added back only after the value is set.
                        thisDD.onValueChanged.RemoveAllListeners();
                        List<UMATextRecipe> recipeList = new List<UMATextRecipe>(characterSystem.Recipes[thisRace][wardrobeSlot]);
                        var sprite = Avatar.activeRace.racedata.raceThumbnails.GetThumbFor(wardrobeSlot);


                        if (itemSortOn)
                        {
                            // Both collections are shared across slots and rebuilds, so they are
                            // reset for each slot.
                            list.Clear();
                            cswardrobeslot.recipeIds.Clear();

                            for (int i = 0; i < recipeList.Count; i++)
                            {
                                if (!list.ContainsKey(recipeList[i].DisplayValue))
                                {
                                    list.Add(recipeList[i].DisplayValue, recipeList[i]);
                                }
                            }

                            // count stays one less than the next option's index, so each recipeIds
                            // key is the dropdown index minus one. With 'None' at index 0,
                            // counting starts at 0; without it, counting starts at -1, so the
                            // first sorted recipe at index 0 gets key -1.
                            int count = -1;
                            if (wardrobeSlot == "Hat" || wardrobeSlot == "Glove" || wardrobeSlot == "Accessories")
                            {
                                var data = new Dropdown.OptionData();
                                data.text = "None";
                                data.image = sprite;
                                thisDD.options.Add(data);
                                count = 0;

                                // 'None' maps to recipe index -1.
                                cswardrobeslot.recipeIds.Add(-1, -1.0f);
                            }

                            IDictionaryEnumerator enumer = list.GetEnumerator();
                            while (enumer.MoveNext())
                            {
                                var recipe = ((UMATextRecipe)enumer.Value);

                                // Filtered-out recipes don't advance count, so keys stay aligned
                                // with the visible options.
                                bool show = false;

                                if (onlyBoughtItem)
                                {
                                    if (boughtItems.Contains(recipe.DisplayValue))
                                    {
                                        show = true;
                                    }
                                }
                                else if (onlyDidntBoughtItem)
                                {
                                    if (!boughtItems.Contains(recipe.DisplayValue))
                                    {
                                        show = true;
                                    }
                                }
                                else
                                {
                                    show = true;
                                }

                                if (show)
                                {
                                    var data = new Dropdown.OptionData();
                                    // The label falls back to the asset name when DisplayValue is
                                    // empty, while the price lookup always uses DisplayValue.
                                    data.text = (recipe.DisplayValue != "") ? recipe.DisplayValue : recipe.name;
                                    if (displayPrice)
                                    {
                                        if (priceTable.ContainsKey(recipe.DisplayValue))
                                        {
                                            stringBuilder.Remove(0, stringBuilder.Length);
                                            string name = data.text;
                                            int price = (int)priceTable[recipe.DisplayValue];
                                            stringBuilder.Append(name);
                                            stringBuilder.Append("(");
                                            stringBuilder.Append(price);
                                            stringBuilder.Append("P)");
                                            data.text = stringBuilder.ToString();
                                        }
                                    }
                                    data.image = recipe.GetWardrobeRecipeThumbFor(thisRace);
                                    thisDD.options.Add(data);
                                    // Position in the unsorted recipe list, the same numbering
                                    // SetSlot indexes with.
                                    int originIndex = recipeList.IndexOf(recipe);

                                    if (!cswardrobeslot.recipeIds.ContainsKey(count))
                                    {
                                        cswardrobeslot.recipeIds.Add(count, originIndex);
                                    }

                                    count++;
                                }
                            }
                        }
                        else
                        {
                            // Unsorted view: 'None' is at index 0 and recipe i sits at option i+1,
                            // with no bought filter, no price label and recipeIds left untouched.
                            var none = new Dropdown.OptionData();
                            none.text = "None";
                            none.image = sprite;
                            thisDD.options.Add(none);
                            for (int i = 0; i < recipeList.Count; i++)
                            {
                                Dropdown.OptionData data = new Dropdown.OptionData();
                                data.text = (recipeList[i].DisplayValue != "") ? recipeList[i].DisplayValue : recipeList[i].name;
                                data.image = recipeList[i].GetWardrobeRecipeThumbFor(thisRace);
                                thisDD.options.Add(data);
                            }
                        }

                        // selectOption holds the worn recipe's list index plus one, and stays 0
                        // when nothing in this slot matches.
                        int selectOption = 0;
                        UMATextRecipe umaThisRecipe = null;
                        if (Avatar.WardrobeRecipes.Count > 0)
                        {
                            foreach (KeyValuePair<string, UMATextRecipe> kp in Avatar.WardrobeRecipes)
                            {
                                string slot = kp.Value.wardrobeSlot;

                                if (slot == wardrobeSlot && kp.Value.compatibleRaces.Contains(thisRace))//에이바타의 슬롯과 드롭다운의 슬롯이 같다면
                                {
                                    // Matches by asset name over the race's list; if several
                                    // recipes match, the last one wins.
                                    for (int i = 0; i < characterSystem.Recipes[thisRace][slot].Count; i++)
                                    {
                                        if (characterSystem.Recipes[thisRace][slot][i].name == kp.Value.name)
                                        {
                                            selectOption = i + 1;
                                        }
                                    }
                                    umaThisRecipe = kp.Value as UMATextRecipe;
                                }
                                else if (slot == wardrobeSlot && Avatar.activeRace.racedata.IsCrossCompatibleWith(kp.Value.compatibleRaces) && Avatar.activeRace.racedata.wardrobeSlots.Contains(wardrobeSlot))
                                {
                                    // For a cross-compatible recipe absent from this race's list,
                                    // FindIndex returns -1, which leaves selectOption at 0.
                                    selectOption = characterSystem.Recipes[thisRace][slot].FindIndex(s => s.Equals(kp.Value)) + 1;
                                    umaThisRecipe = kp.Value as UMATextRecipe;
                                }

                            }
                        }



                    


                        // Converts 'recipe index + 1' into a dropdown index through recipeIds. For
                        // Hat with recipes [Cap, Beanie, Hood], the options are None, Beanie, Cap,
                        // Hood. Wearing Cap gives selectOption 1; the entry whose value is 0 has
                        // key 1, so selectOption becomes 2, the Cap option. With no match, the
                        // value is kept.
                        if (itemSortOn)
                        {
                            var enumer = cswardrobeslot.recipeIds.GetEnumerator();
                            while (enumer.MoveNext())
                            {
                                int recipeid = (int)enumer.Current.Value;
                                int arrayid = enumer.Current.Key;
                                if (recipeid == selectOption - 1)
                                {
                                    selectOption = arrayid + 1;
                                    break;
                                }
                            }
                        }


                        thisDD.value = selectOption;
                        // For the three slots that have 'None', an empty pick shows the slot's
                        // generic thumbnail; otherwise the caption shows the worn recipe's
                        // thumbnail, if there is one.
                        if (selectOption == 0 && (wardrobeSlot == "Hat" || wardrobeSlot == "Glove" || wardrobeSlot == "Accessories"))
                        {
                            thisDD.captionImage.sprite = sprite;
                            thisDD.captionImage.enabled = true;
                        }
                        else if (umaThisRecipe != null)
                        {
                            thisDD.captionImage.sprite = umaThisRecipe.GetWardrobeRecipeThumbFor(thisRace);
                            thisDD.captionImage.enabled = true;
                        }
                        thisDD.onValueChanged.AddListener(childGO.GetComponent<CSWardrobeSlotChangerDD>().ChangeWardrobeSlot);
                        RectTransform rct;
                        rct = (RectTransform)childGO;
                        // Keeps the holder at least square by raising its height to its width, so
                        // 120x80 becomes 120x120.
                        if (rct.sizeDelta.y < rct.sizeDelta.x)
                        {
                            rct.sizeDelta = new Vector2(rct.sizeDelta.x, rct.sizeDelta.x);
                        }

                        // Ordinary slots hide the indicator that the WardrobeCollection layout
                        // shows. The 'ActiveWSlot' child must exist, because a null from the first
                        // Find would throw on the second.
                        Transform suppressionIndicator = thisDD.gameObject.transform.Find("ActiveWSlot").Find("SuppressedIndicator");
                        thisDD.interactable = true;
                        if (suppressionIndicator)
                        {
                            suppressionIndicator.GetComponent<Image>().enabled = false;
                            suppressionIndicator.GetComponentInChildren<Text>().text = "";
                        }
                    }
                }
                else
                {
                    // Holders that fail the checks stay in the panel but are deactivated, so a
                    // later rebuild can show them again.
                    childGO.gameObject.SetActive(false);
                }

            }
        }

        /// <summary>
        /// Gathers each distinct slot name across all races that passes limitWardrobeOptions, where
        /// an empty list means no limit, and hideWardrobeOptions. It then instantiates a holder for
        /// each wanted slot that has none yet, looked up by the name '&lt;slot&gt;DropdownHolder'.
        /// Only plain slot names are checked here; race-prefixed entries take effect in
        /// SetUpWardrobeDropdowns.
        /// </summary>
        public void InitializeWardrobeDropDowns(List<string> sortlist)
        {
            List<string> slots = new List<string>();

            foreach (var racekv in characterSystem.Recipes)
            {
                // insertIndex restarts at 0 for each race, so a later race's new slots go in front
                // of earlier ones: race one [A, B] followed by race two [C, A, D] gives [C, D, A,
                // B].
                int insertIndex = 0;
                foreach (var slotkv in characterSystem.Recipes[racekv.Key])
                {
                    if (!slots.Contains(slotkv.Key))
                    {
                        if (limitWardrobeOptions.Count == 0 || limitWardrobeOptions.Contains(slotkv.Key))
                        {
                            if (!hideWardrobeOptions.Contains(slotkv.Key))
                            {
                                slots.Insert(insertIndex, slotkv.Key);
                                insertIndex++;
                            }
                        }
                    }
                }
            }


            if (wardrobeSortOn)
            {

                foreach (string slot in sortlist)
                {
                    if (slots.Contains(slot))
                    {
                        // Existing holders are reused, which keeps their order and stops repeated
                        // opens from duplicating them.
                        if (wardrobeDropdownPanel.transform.Find(slot + "DropdownHolder") == null)
                        {

                            GameObject dropDownGO = GameObject.Instantiate(wardrobeDropdownPrefab);
                            dropDownGO.transform.SetParent(wardrobeDropdownPanel.transform, false);

                            RectTransform rct = (RectTransform)dropDownGO.transform;
                            // customizerScript links the holder back to this component, and
                            // wardrobeSlotToChange is the slot key every other method reads from
                            // the holder.
                            dropDownGO.GetComponent<CSWardrobeSlotChangerDD>().customizerScript = this;
                            dropDownGO.GetComponent<CSWardrobeSlotChangerDD>().wardrobeSlotToChange = slot;
                            dropDownGO.name = slot + "DropdownHolder";
                            dropDownGO.transform.Find("SlotLabel").GetComponent<Text>().text = slot;

                            dropDownGO.transform.Find("Template").gameObject.SetActive(false);

                            dropDownGO.GetComponent<Dropdown>().onValueChanged.AddListener(dropDownGO.GetComponent<CSWardrobeSlotChangerDD>().ChangeWardrobeSlot);
                        }
                    }
                }
            }
            else
            {
                foreach (var key in slots)
                {

                    // A slot keyed 'None' never gets its own dropdown in unsorted mode.
                    if (key != "None")
                    {
                        if (wardrobeDropdownPanel.transform.Find(key + "DropdownHolder") == null)
                        {

                            GameObject dropDownGO = GameObject.Instantiate(wardrobeDropdownPrefab);
                            dropDownGO.transform.SetParent(wardrobeDropdownPanel.transform, false);

                            dropDownGO.GetComponent<CSWardrobeSlotChangerDD>().customizerScript = this;
                            dropDownGO.GetComponent<CSWardrobeSlotChangerDD>().wardrobeSlotToChange = key;
                            dropDownGO.name = key + "DropdownHolder";
                            dropDownGO.transform.Find("SlotLabel").GetComponent<Text>().text = key;

                            dropDownGO.GetComponent<Dropdown>().onValueChanged.AddListener(dropDownGO.GetComponent<CSWardrobeSlotChangerDD>().ChangeWardrobeSlot);
                        }
                    }
                }
            }
        }



        /// <summary>
        /// recipeNumber is an index into the race's recipe list for slotToChange. It arrives as a
        /// float and the cast truncates toward zero, so 2.0 equips recipe 2, while any negative
        /// value clears the slot instead.
        /// </summary>
        public void SetSlot(string slotToChange, float recipeNumber, float fSlotNumber)
        {
            string activeRace = Avatar.activeRace.name;
            int slotNumber = (int)recipeNumber;
            List<string> suppressedSlot = new List<string>();

            UMATextRecipe actualRecipe = null;

            if (slotNumber >= 0)
            {
                actualRecipe = characterSystem.Recipes[activeRace][slotToChange][slotNumber];
                suppressedSlot = actualRecipe.suppressWardrobeSlots;
                Avatar.SetSlot(actualRecipe);
            }
            else
            {
                Avatar.ClearSlot(slotToChange);
            }

            //Change any suppressed slot to none.
            if (suppressedSlot.Count > 0)
            {
                // Suppressed slots come from the equipped recipe's suppressWardrobeSlots, and
                // clearing leaves the list empty. Only active holders are reset; setting value to
                // 0 invokes onValueChanged when the value differs, which runs the handler wired in
                // SetUpWardrobeDropdowns.
                foreach (Transform childGO in wardrobeDropdownPanel.transform)
                {
                    if (childGO.gameObject.activeSelf)
                    {
                        var wardrobeSlot = childGO.GetComponent<CSWardrobeSlotChangerDD>().wardrobeSlotToChange;
                        if (suppressedSlot.Contains(wardrobeSlot))
                        {
                            childGO.GetComponent<Dropdown>().value = 0;
                            childGO.GetComponent<Dropdown>().CancelInvoke();
                        }
                    }
                }
            }
            // The avatar is rebuilt first, so SetUpWardrobeDropdowns reads the updated
            // WardrobeRecipes when it picks each dropdown's selection.
            Avatar.BuildCharacter(true,false,true);
            SetUpWardrobeDropdowns(currentSortOptions);
        }
        
        /// <summary>
        /// Grid counterpart of SetSlot. It uses selectedSlot from the last InitializeWardrobeItems
        /// call and the recipe-list numbering that ClothInfo.index holds, where -1 clears the slot.
        /// It neither resets suppressed slots nor rebuilds dropdowns.
        /// </summary>
        public void SetSelectedSlot(int recipeNumber)
        {
            string activeRace = Avatar.activeRace.name;
            int slotNumber = recipeNumber;
            List<string> suppressedSlot = new List<string>();

            UMATextRecipe actualRecipe = null;

            if (slotNumber >= 0)
            {
                actualRecipe = characterSystem.Recipes[activeRace][selectedSlot][slotNumber];
                suppressedSlot = actualRecipe.suppressWardrobeSlots;
                Avatar.SetSlot(actualRecipe);
            }
            else
            {
                Avatar.ClearSlot(selectedSlot);
            }

            Avatar.BuildCharacter(true,false,true);
        }
        #endregion

        /// <summary>
        /// Builds the WardrobeCollection dropdown as an action list: 'Dummy' at index 0, 'Remove
        /// All' at index 1, and collection recipe i at option i+2. The value is forced to 0, so the
        /// caption always shows the dummy entry with the slot thumbnail and a blank label. The
        /// indicator reports how many collections the avatar holds and how many are applied.
        /// </summary>
        void SetUpWardrobeCollectionDropdown(Transform childGO, Dropdown thisDD)
        {
            const string wardrobeCollection = "WardrobeCollection";
            thisDD.options.Clear();
            thisDD.onValueChanged.RemoveAllListeners();
            List<UMATextRecipe> recipeList = new List<UMATextRecipe>(characterSystem.Recipes[thisRace][wardrobeCollection]);
            var sprite = Avatar.activeRace.racedata.raceThumbnails.GetThumbFor(wardrobeCollection);
            var dummy = new Dropdown.OptionData();
            dummy.text = "Dummy";
            dummy.image = sprite;
            thisDD.options.Add(dummy);
            var removeAll = new Dropdown.OptionData();
            removeAll.text = "Remove All";
            removeAll.image = sprite;
            thisDD.options.Add(removeAll);

            int activeCollections = 0;
            int appliedCollections = 0;
            
            for (int i = 0; i < recipeList.Count; i++)
            {
                Dropdown.OptionData data = new Dropdown.OptionData();
                data.text = (recipeList[i].DisplayValue != "") ? recipeList[i].DisplayValue : recipeList[i].name;
                data.image = recipeList[i].GetWardrobeRecipeThumbFor(thisRace);
                thisDD.options.Add(data);
                // Counts collections the avatar holds, where GetWardrobeCollection returns
                // non-null, and of those, how many IsCollectionApplied reports when called with
                // false.
                if (Avatar.GetWardrobeCollection(recipeList[i].name) != null)
                {
                    activeCollections++;
                    if (Avatar.IsCollectionApplied(recipeList[i].name, false))
                    {
                        appliedCollections++;
                    }
                }
            }

            thisDD.value = 0;
            thisDD.transform.Find("SlotLabel").GetComponent<Text>().text = "";
            thisDD.captionImage.sprite = sprite;
            thisDD.captionImage.enabled = true;
            // The EventTrigger is added once per holder, so rebuilds don't stack click handlers,
            // whereas the value-changed handler is removed and re-added on every rebuild.
            if (thisDD.gameObject.GetComponent<EventTrigger>() == null)
            {
                var eventsTrigger = thisDD.gameObject.AddComponent<EventTrigger>();
                var eventTrigger = new EventTrigger.Entry();
                eventTrigger.eventID = EventTriggerType.PointerClick;
                eventTrigger.callback.AddListener(UpdateWardrobeCollectionDropdownOpts);
                eventsTrigger.triggers.Add(eventTrigger);
            }
            thisDD.onValueChanged.AddListener(childGO.GetComponent<CSWardrobeSlotChangerDD>().ChangeWardrobeSlot);
            Transform suppressionIndicator = thisDD.gameObject.transform.Find("ActiveWSlot").Find("SuppressedIndicator");
            thisDD.interactable = true;
            if (suppressionIndicator)
            {
                suppressionIndicator.GetComponent<Image>().enabled = true;
                // Both lines appear only when at least one collection is active. With 3 active and
                // 1 applied, '(3 ACTIVE)' and '(1 APPLIED)' follow the heading on new lines; with
                // none active, only the heading is shown.
                string activeAppend = (activeCollections > 0 ? "\r\n(" + activeCollections.ToString() + " ACTIVE)" : "");
                string appliedAppend = (activeCollections > 0 ? "\r\n(" + appliedCollections.ToString() + " APPLIED)" : "");
                suppressionIndicator.GetComponentInChildren<Text>().text = "WARDROBE COLLECTIONS " + activeAppend + appliedAppend;
                suppressionIndicator.GetComponentInChildren<Text>().fontStyle = FontStyle.Bold;
            }
        }

        //Cant assume that unity always applies to the index order.
        //Check if the item is applied and mark the dropdown if needed.
        public void UpdateWardrobeCollectionDropdownOpts(BaseEventData eventData)
        {
            // Runs on a pointer click of the collection dropdown. The event's selected object has
            // its 'Item Checkmark' child hidden and is itself deactivated, and that checkmark is
            // the template cloned onto the other toggles.
            var tog = eventData.selectedObject;
            var checkmark = tog.transform.Find("Item Checkmark");
            checkmark.GetComponent<Image>().enabled = false;
            tog.SetActive(false);
            // Walks every Toggle under the same parent. Each toggle's object name is split on ': '
            // and the second piece is used as the recipe name, so names must contain that
            // separator or indexing [1] throws.
            Toggle[] toggles = tog.transform.parent.GetComponentsInChildren<Toggle>();
            for(int i = 0; i < toggles.Length; i++) {
                if (toggles[i].gameObject != tog)
                {
                    var recipeName = toggles[i].gameObject.name.Split(new string[] { ": " }, StringSplitOptions.RemoveEmptyEntries)[1];
                    if (Avatar.GetWardrobeCollection(recipeName) != null)
                    {
                        // Each toggle whose collection the avatar holds gets a cloned checkmark
                        // named forcedCheckmark, independent of the toggle's own state; the others
                        // lose any forcedCheckmark added earlier.
                        GameObject cloneobject = GameObject.Instantiate(checkmark.gameObject);
                        cloneobject.name = "forcedCheckmark";
                        cloneobject.transform.SetParent(toggles[i].gameObject.transform, false);
                        cloneobject.GetComponent<Image>().enabled = true;
                    }
                    else
                    {
                        if(toggles[i].gameObject.transform.Find("forcedCheckmark") != null)
                        {
                            Destroy(toggles[i].gameObject.transform.Find("forcedCheckmark").gameObject);
                        }
                    }
                }
            }
        }
    }
}
