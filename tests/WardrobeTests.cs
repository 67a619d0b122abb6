// Wardrobe: the item grid splits owned and buyable clothes by the store's lists.
using System.Collections.Generic;
using UMA;
using UMA.CharacterSystem;
using UMA.CharacterSystem.Examples;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

/// <summary>
/// Builds an AvatarWardrobe scene in code, then checks the hat grid it fills and the slot dropdowns
/// that dress the avatar.
/// </summary>
public class WardrobeTests : EngineTest
{
    /// <summary>
    /// The sprite covers the whole texture with a centred pivot, so the width and height set the
    /// aspect the grid measures: a 200x100 thumb scaled to 95 high comes out 95*200/100 = 190 wide.
    /// </summary>
    static Sprite Thumb(int w, int h) => Sprite.Create(new Texture2D(w, h), new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f));

    /// <summary>
    /// Name and DisplayValue are both the given name, so grid clothName and dropdown text can be
    /// matched against it; each recipe is tagged HumanMale, the race name MakeWardrobe gives the
    /// avatar.
    /// </summary>
    static UMATextRecipe Recipe(string name, string slot)
    {
        var r = ScriptableObject.CreateInstance<UMATextRecipe>();
        r.name = name; r.DisplayValue = name; r.wardrobeSlot = slot;
        r.compatibleRaces.Add("HumanMale");
        r.defaultThumb = Thumb(200, 100);
        return r;
    }

    // The scene's wardrobe: avatar, recipe library, store lists, the grid panel and the item prefab.
    static AvatarWardrobe MakeWardrobe(string[] buyable, int[] prices, string[] bought, params UMATextRecipe[] recipes)
    {
        var avatar = new GameObject("UMA_avatar").AddComponent<DynamicCharacterAvatar>();
        // Matches the race every test recipe lists as compatible.
        avatar.activeRace.name = "HumanMale";
        avatar.activeRace.racedata = ScriptableObject.CreateInstance<RaceData>();
        avatar.activeRace.racedata.raceThumbnails.fallbackThumb = Thumb(100, 100);
        var lib = new GameObject("DynamicCharacterSystem").AddComponent<DynamicCharacterSystem>();
        // Recipes go in by argument order, which is the order the index asserts rely on, e.g.
        // Basic Cap 0, Red Cap 1, Cap Bought 2, Secret Cap 3, Gold Cap 4.
        foreach (var r in recipes) lib.AddRecipe(r);

        var fb = new GameObject("FbManager").AddComponent<FbManager>();
        // Prices pair with BuyableList by position, so in the grid test Red Cap costs 120, Gold
        // Cap 500 and Cap Bought 90.
        fb.BuyableList = buyable; fb.priceList = prices; fb.BoughtList = bought;

        var panel = new GameObject("WardrobePanel", typeof(RectTransform));
        // The grid the panel's scroll rect fills stays active while the panel is closed (items are measured as they
        // are built, before the panel opens).
        var content = new GameObject("ItemGrid", typeof(RectTransform));
        panel.AddComponent<ScrollRect>().content = (RectTransform)content.transform;
        // The panel starts closed; the first InitializeWardrobeItems call is expected to open it.
        panel.SetActive(false);

        var item = new GameObject("Item", typeof(RectTransform));
        item.AddComponent<Image>();
        item.AddComponent<ClothInfo>();
        var thumb = new GameObject("Thumb", typeof(RectTransform)); thumb.transform.SetParent(item.transform, false); thumb.AddComponent<Image>();
        var label = new GameObject("Price", typeof(RectTransform)); label.transform.SetParent(item.transform, false); label.AddComponent<Text>();
        new GameObject("Lock", typeof(RectTransform)).transform.SetParent(item.transform, false);
        new GameObject("BuyButton", typeof(RectTransform)).transform.SetParent(item.transform, false);
        // the prefab stays active (a prefab asset is not in the scene)

        var go = new GameObject("AvatarWardrobe");
        // Adding a component to an inactive object holds back its Awake and OnEnable until the
        // object is activated, so the wardrobe first runs only after every reference below is
        // assigned.
        go.SetActive(false);
        var w = go.AddComponent<AvatarWardrobe>();
        w.Avatar = avatar; w.characterSystem = lib; w.fbmanager = fb;
        w.wardrobeDropdownPanel = panel; w.wardrobeItemPrefab = item;
        // Start items count as owned without appearing in BoughtList.
        w.startItemList = new[] { "Basic Cap" };
        w.displayPrice = true;
        go.SetActive(true);
        return w;
    }

    [Fact]
    public void HatGridListsNoneThenOwnedThenBuyableWithPrices()
    {
        var w = MakeWardrobe(new[] { "Red Cap", "Gold Cap", "Cap Bought" }, new[] { 120, 500, 90 }, new[] { "Cap Bought" },
            Recipe("Basic Cap", "Hat"), Recipe("Red Cap", "Hat"), Recipe("Cap Bought", "Hat"), Recipe("Secret Cap", "Hat"), Recipe("Gold Cap", "Hat"));
        // The price table and bought list are loaded before the grid is built, so items can get
        // their prices and owned flags.
        w.SetPriceTable();
        w.SetBoughtItem();

        w.InitializeWardrobeItems("Hat");

        Assert.True(w.wardrobeDropdownPanel.activeSelf);
        Transform content = w.wardrobeDropdownPanel.GetComponent<ScrollRect>().content;
        var infos = new List<ClothInfo>();
        for (int i = 0; i < content.childCount; i++) infos.Add(content.GetChild(i).GetComponent<ClothInfo>());
        // None leads, then the start item, then the bought one, then buyable items in BuyableList
        // order; Secret Cap is in no list and is left out.
        Assert.Equal(new[] { "None", "Basic Cap", "Cap Bought", "Red Cap", "Gold Cap" }, infos.ConvertAll(c => c.clothName));
        Assert.Equal(new[] { true, true, true, false, false }, infos.ConvertAll(c => c.bought));
        // None carries -1, the same value SetSelectedSlot takes to clear the slot.
        Assert.Equal(new[] { -1, 0, 2, 1, 4 }, infos.ConvertAll(c => c.index));   // positions in the race's Hat list
        Assert.Equal(90, infos[2].clothPrice);
        Assert.Equal(120, infos[3].clothPrice);
        Assert.False(content.GetChild(1).Find("Lock").gameObject.activeSelf);   // owned: no lock
        // Gold Cap's 500 is shown as "(500P)" because displayPrice is on.
        Assert.Equal("(500P)", content.GetChild(4).GetComponentInChildren<Text>().text);
        // a 200x100 thumbnail is shown 95 high, keeping its shape
        Assert.Equal(new Vector2(190f, 95f), content.GetChild(3).GetComponentsInChildren<Image>()[1].rectTransform.sizeDelta);

        w.InitializeWardrobeItems("Hat");                 // a second press closes the grid
        Assert.False(w.wardrobeDropdownPanel.activeSelf);
        // A frame passes before counting, since Unity destroys objects only at the end of the
        // frame.
        Engine.Frame();
        Assert.Equal(0, content.childCount);
    }

    [Fact]
    public void PickingAnItemWearsItAndNoneClearsTheSlot()
    {
        var w = MakeWardrobe(new string[0], new int[0], new string[0], Recipe("Basic Cap", "Hat"), Recipe("Wool Hat", "Hat"));
        // Overrides the start list set in MakeWardrobe so both hats are owned with empty store
        // lists.
        w.startItemList = new[] { "Basic Cap", "Wool Hat" };
        w.InitializeWardrobeItems("Hat");
        // Index 1 is Wool Hat's position in the Hat list, following the order the recipes were
        // added.
        w.SetSelectedSlot(1);
        Assert.Equal("Wool Hat", w.Avatar.WardrobeRecipes["Hat"].name);
        w.SetSelectedSlot(-1);
        Assert.False(w.Avatar.WardrobeRecipes.ContainsKey("Hat"));
    }

    [Fact]
    public void EachSlotDropdownWearsTheHatPickedAndNoneClearsIt()
    {
        var w = MakeWardrobe(new string[0], new int[0], new string[0],
            Recipe("Cowboy", "Hat"), Recipe("Beanie", "Hat"), Recipe("Long", "Hair"), Recipe("Short", "Hair"));
        var hat = HatDropdown(w);
        // Sorted options put None first, then names alphabetically, so Beanie comes before Cowboy.
        Assert.Equal("Cowboy", hat.options[2].text);      // None, Beanie, Cowboy
        hat.value = 2;
        Assert.Equal("Cowboy", w.Avatar.WardrobeRecipes["Hat"].name);
        // Value 0 is the None entry and takes the hat off.
        hat.value = 0;
        Assert.False(w.Avatar.WardrobeRecipes.ContainsKey("Hat"));
    }

    [Fact]
    public void AnUnsortedSlotDropdownShowsTheHatWorn()
    {
        var w = MakeWardrobe(new string[0], new int[0], new string[0], Recipe("Cowboy", "Hat"), Recipe("Beanie", "Hat"));
        // With sorting off the options keep recipe order, Cowboy then Beanie, so value 2 now picks
        // Beanie.
        w.itemSortOn = false;
        var hat = HatDropdown(w);
        hat.value = 2;                                    // None, Cowboy, Beanie
        Assert.Equal("Beanie", w.Avatar.WardrobeRecipes["Hat"].name);
        Assert.Equal(2, hat.value);                       // rebuilt after the change: still the hat worn
    }

    // The dropdown holder prefab (a dropdown with its caption image, the slot changer and the children it finds),
    // then the panel of slot dropdowns built from it; returns the Hat dropdown.
    static Dropdown HatDropdown(AvatarWardrobe w)
    {
        var holder = new GameObject("DropdownHolder", typeof(RectTransform));
        // Child names the dropdown holder needs: the caption image, the slot label text, the
        // template and the active-slot marker.
        foreach (string n in new[] { "Caption", "SlotLabel", "Template", "ActiveWSlot" })
            new GameObject(n, typeof(RectTransform)).transform.SetParent(holder.transform, false);
        holder.transform.Find("SlotLabel").gameObject.AddComponent<Text>();
        holder.AddComponent<Dropdown>().captionImage = holder.transform.Find("Caption").gameObject.AddComponent<Image>();
        holder.AddComponent<CSWardrobeSlotChangerDD>();
        w.wardrobeDropdownPrefab = holder;
        // One dropdown is made per listed slot; the asserts expect it to be named after its slot
        // with the holder's name appended, as in HatDropdownHolder.
        w.wardrobeSortOptions = new List<string> { "Hat", "Hair" };
        w.ShowHideWardrobeDropdowns();
        return w.wardrobeDropdownPanel.transform.Find("HatDropdownHolder").GetComponent<Dropdown>();
    }
}
