// Course list, maps, course load, licences, credits and rankings (the server area), against the game server stand-in.
using System;
using System.Collections.Generic;
using System.IO;
using HutongGames.PlayMaker;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

/// <summary>
/// Each test builds its own scene objects and drives listControl, MapCache, hyperLink, DataSave,
/// SelectMap and PremiumCourseRegistry through their public members, reading results back from the
/// objects, PlayerPrefs and files they write.
/// </summary>
public class CourseStoreTests : EngineTest
{
    /// <summary>
    /// xUnit creates a new instance for every test method, so the game server is started and reset
    /// before each test, and files put on it by one test do not carry into the next.
    /// </summary>
    public CourseStoreTests()
    {
        GameServer.Start();
        GameServer.Reset();
    }

    // A card of the course list as the scene holds it: a button with fieldInfo and a heart mark.
    static fieldInfo Card(Transform list, string no, string country, string province, bool finished = true)
    {
        // The RectTransform makes the card lay out as UI like the scene's cards; the heart child
        // starts inactive and is handed to fieldInfo as its mark.
        var go = new GameObject(no, typeof(RectTransform));
        go.transform.SetParent(list, false);
        go.AddComponent<Image>();
        go.AddComponent<Button>();
        var heart = new GameObject("Heart");
        heart.transform.SetParent(go.transform, false);
        heart.SetActive(false);
        fieldInfo f = go.AddComponent<fieldInfo>();
        f.No = no; f.country = country; f.province = province; f.finished = finished; f.heart = heart;
        // The map picker test reads this value back as the button title, e.g. "Course k_1_18".
        f.fieldName = "Course " + no;
        return f;
    }

    /// <summary>
    /// Counts direct children whose own active flag is set. This differs from
    /// listControl.childCount, which these tests read as the number of cards that pass the current
    /// filters.
    /// </summary>
    static int Shown(Transform list)
    {
        int n = 0;
        for (int i = 0; i < list.childCount; i++) if (list.GetChild(i).gameObject.activeSelf) n++;
        return n;
    }

    [Fact]
    public void CourseListShowsTenAtATimeAndFiltersByCountryProvinceFavouriteBoughtDownloadedPremium()
    {
        var content = new GameObject("Content", typeof(RectTransform));
        var list = content.AddComponent<listControl>();
        list.country = "Korea";
        list.contentHeight = 700f;                           // the visible height of the scroll view
        var cards = new List<fieldInfo>();
        // Of the 24 finished Korean cards, every fourth (i = 0, 4, …, 20) gets a "p_" code, six in
        // all; cards 0–11 are in Seoul and 12–23 in Busan. The unfinished Korean card and the
        // Japanese card that follow must never be counted.
        for (int i = 0; i < 24; i++) cards.Add(Card(content.transform, (i % 4 == 0 ? "p_" : "k_") + i + "_18", "Korea", i < 12 ? "Seoul" : "Busan"));
        Card(content.transform, "k_99_18", "Korea", "Seoul", finished: false);
        Card(content.transform, "j_1_18", "Japan", "Tokyo");
        // Each filter gets one Seoul and one Busan match where the test needs both: favourites 1
        // (Seoul) and 13 (Busan), bought 2 (Seoul), downloaded 3 (Seoul) and 15 (Busan).
        cards[1].favorite = true; cards[13].favorite = true;
        cards[2].bought = true;
        cards[3].downloaded = true; cards[15].downloaded = true;

        Engine.Run(2);
        Assert.Equal(24, list.childCount);                   // finished Korean courses
        Assert.Equal(10, list.activeCount);
        // Ten cards give a height of 710, so each card takes 71; twenty give 1420.
        Assert.Equal(710f, content.GetComponent<RectTransform>().sizeDelta.y);

        // An offset of 100 plus the 700 visible height reaches 800, past the 710 content height,
        // so the next ten cards are shown.
        content.GetComponent<RectTransform>().anchoredPosition = new Vector2(0f, 100f);   // scrolled to the end
        Engine.Run(2);
        Assert.Equal(20, list.activeCount);
        Assert.Equal(1420f, content.GetComponent<RectTransform>().sizeDelta.y);
        // 800 + 700 = 1500 passes the 1420 height, so the last four cards come in, making 24
        // active.
        content.GetComponent<RectTransform>().anchoredPosition = new Vector2(0f, 800f);
        Engine.Run(2);
        Assert.Equal(24, list.activeCount);
        Assert.Equal(24, Shown(content.transform));

        // Filtering restarts paging: 12 Busan cards match but only the first ten are active.
        list.province = "Busan";
        list.ListUpdate();
        Assert.Equal(12, list.childCount);
        Assert.Equal(10, Shown(content.transform));

        // An empty province drops the province filter, so both favourites (1 and 13) match; with
        // Seoul set, only card 1 matches.
        list.province = "";
        list.SortingUpdateFavorite();
        Assert.Equal(2, list.childCount);
        list.province = "Seoul";
        list.SortingUpdateFavorite();
        Assert.Equal(1, list.childCount);
        Assert.True(cards[1].gameObject.activeSelf);

        // Seoul is still set, so only bought card 2 matches.
        list.SortingUpdateBought();
        Assert.Equal(1, list.childCount);
        Assert.True(cards[2].gameObject.activeSelf);

        // Without a province, downloaded cards 3 and 15 both match.
        list.province = "";
        list.SortingUpdateDownloaded();
        Assert.Equal(2, list.childCount);

        list.SortingUpdatePremium();
        Assert.Equal(6, list.childCount);                    // p_0, p_4 … p_20
        // Every card's listed flag must follow the filter, including false on the cards that are
        // left out.
        Assert.All(cards, c => Assert.Equal(c.No.StartsWith("p_"), c.listed));

        list.country = "Japan";
        // Only j_1_18 matches, since the unfinished Korean card is never listed.
        list.CountryUpdate();
        Assert.Equal(1, list.childCount);
    }

    [Fact]
    public void SortingAfterACountryChangeHidesTheOtherCountrysCourses()
    {
        var content = new GameObject("Content", typeof(RectTransform));
        var list = content.AddComponent<listControl>();
        list.country = "Japan";
        fieldInfo tokyo = Card(content.transform, "j_1_18", "Japan", "Tokyo");
        tokyo.favorite = true;
        Card(content.transform, "k_1_18", "Korea", "Seoul").favorite = true;
        Engine.Run(2);
        Assert.True(tokyo.gameObject.activeSelf);

        // The country is changed without calling CountryUpdate, so the sort itself must apply the
        // country. The Korean favourite may show, but the Japanese one must be hidden and
        // unlisted.
        list.country = "Korea";
        list.SortingUpdateFavorite();
        Assert.False(tokyo.gameObject.activeSelf);
        Assert.False(tokyo.listed);
    }

    [Fact]
    public void MapManifestAcceptsOnlyTheRecordedLengthAndMarksStaleAndRefreshedMaps()
    {
        // A random six-character suffix keeps this test's file and manifest entry apart from
        // anything already in the shared maps folder.
        string code = "K_" + Guid.NewGuid().ToString("N").Substring(0, 6);
        Directory.CreateDirectory(MapCache.Dir);
        string path = MapCache.PathOf(code);
        // The path's file name is the code in lower case, with no extension.
        Assert.Equal(code.ToLowerInvariant(), Path.GetFileName(path));

        Assert.False(MapCache.IsPlayable(code));             // no file
        File.WriteAllBytes(path, new byte[100]);
        // A file with no manifest record counts as playable but not verified.
        Assert.True(MapCache.IsPlayable(code));              // no record yet: played once
        Assert.False(MapCache.IsVerified(code));

        // Records the expected length, 100, and the update date, 240501.
        MapCache.Record(code, 100, 240501);
        Assert.True(MapCache.IsVerified(code));
        Assert.Equal(240501, MapCache.RecordedUpdateDate(code));
        // A refresh is asked for only when the catalogue date is newer than the recorded one:
        // 240601 > 240501. An equal date, or a catalogue date of 0, does not ask for one here.
        Assert.False(MapCache.NeedsRefresh(code, 240501));
        Assert.True(MapCache.NeedsRefresh(code, 240601));    // the catalogue has a newer map
        Assert.False(MapCache.NeedsRefresh(code, 0));

        // 60 bytes no longer matches the recorded 100, so the map is not playable. The next write
        // restores the length for the rest of the test.
        File.WriteAllBytes(path, new byte[60]);              // cut short on disk
        Assert.False(MapCache.IsPlayable(code));
        File.WriteAllBytes(path, new byte[100]);

        MapCache.MarkStale(code, 100, 120);                  // the server's copy differs
        Assert.True(MapCache.IsStale(code));
        // A stale map stays playable because its file still has the recorded length.
        Assert.True(MapCache.IsPlayable(code));
        // Passing 0 as the date clears the stale mark but leaves the recorded 240501 in place.
        MapCache.Record(code, 100, 0);                       // verified again: the date stays
        Assert.False(MapCache.IsStale(code));
        Assert.Equal(240501, MapCache.RecordedUpdateDate(code));

        // The manifest is a JSON file in the maps folder, keyed by the lower-case code.
        Assert.Contains(code.ToLowerInvariant(), File.ReadAllText(Path.Combine(MapCache.Dir, "_manifest.json")));
        // Forget returns true and removes both the file and the record, so the recorded date reads
        // 0 again.
        Assert.True(MapCache.Forget(code));
        Assert.False(MapCache.HasFile(code));
        Assert.Equal(0, MapCache.RecordedUpdateDate(code));
    }

    [Fact]
    public void ShopLinkFollowsTheLanguage()
    {
        var go = new GameObject("Shop");
        var link = go.AddComponent<hyperLink>();
        // goSite picks the shop page for the current language; German has no page of its own and
        // gets the default one.
        Lean.Localization.LeanLocalization.CurrentLanguage = "Korean";
        link.goSite();
        Assert.Equal("https://shop.example/buy_kr", Application.LastOpenedURL);
        Lean.Localization.LeanLocalization.CurrentLanguage = "Japanese";
        // An address on the old shop is rewritten to the current language's page, while any other
        // address below is opened unchanged.
        link.openLink("https://kshop.co.kr/item/1");           // the old shop goes to the localized page
        Assert.Equal("https://shop.example/buy_jp", Application.LastOpenedURL);
        Lean.Localization.LeanLocalization.CurrentLanguage = "German";
        link.goSite();
        Assert.Equal("https://shop.example/buy", Application.LastOpenedURL);
        link.openLink("https://example.org/x");
        Assert.Equal("https://example.org/x", Application.LastOpenedURL);
    }

    [Fact]
    public void LoginFormStoresItsFieldsUnderTheId()
    {
        var form = new GameObject("Login");
        var save = form.AddComponent<DataSave>();
        var idGo = new GameObject("Id"); save.id = idGo.AddComponent<Text>(); save.id.text = "kim@example.org";
        var pwGo = new GameObject("Pw"); save.password = pwGo.AddComponent<InputField>(); save.password.text = "secret";
        save.Female = new GameObject("F").AddComponent<Toggle>(); save.Female.isOn = true;
        save.male = new GameObject("M").AddComponent<Toggle>();
        save.panel = new GameObject("Loading");
        save.panel.SetActive(false);
        // The pref name and default arrays are private, so they are set by reflection. There are
        // three string prefs and one int pref whose default is 3.
        typeof(DataSave).GetField("stringprefs", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(save, new[] { "x", "nickname", "password" });
        typeof(DataSave).GetField("stringprefValues", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(save, new[] { "", "", "" });
        typeof(DataSave).GetField("intPrefs", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(save, new[] { "level" });
        typeof(DataSave).GetField("intPrefValues", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(save, new[] { 3 });
        // Keys are the id text joined directly to the pref name, with no separator.
        PlayerPrefs.SetInt("kim@example.orglevel", 7);         // an int pref already set is kept

        // The gender, nickname and password setters run before Login, which writes the id and the
        // prefs under it.
        save.SetGender();
        save.SetNickName();
        save.SetPassword();
        save.Login("Main");

        Assert.Equal("kim@example.org", PlayerPrefs.GetString("id"));
        Assert.Equal("True", PlayerPrefs.GetString("kim@example.orggender"));
        // The nickname is the part of the id before the @.
        Assert.Equal("kim", PlayerPrefs.GetString("kim@example.orgnickname"));
        Assert.Equal("", PlayerPrefs.GetString("kim@example.orgpassword"));       // the password is not kept in plain text
        // The existing 7 survives, so the int default of 3 does not overwrite a value already
        // stored.
        Assert.Equal(7, PlayerPrefs.GetInt("kim@example.orglevel"));
    }

    [Fact]
    public void RoomMapPickerMakesAButtonPerDownloadedCourseWithItsPictureFromTheServer()
    {
        Directory.CreateDirectory(MapCache.Dir);
        // Only k_1_18 and k_3_18 have map files; k_2_18 has none, so the picker expects two
        // buttons.
        File.WriteAllBytes(MapCache.PathOf("k_1_18"), new byte[8]);
        File.WriteAllBytes(MapCache.PathOf("k_3_18"), new byte[8]);
        var pic = new Texture2D(8, 4);
        // Puts an 8×4 PNG on the server under the host and file name that card k_1_18 points to.
        // Card k_3_18 points to a file the server lacks.
        GameServer.PutFileForTest("img.example", "k1.png", pic.EncodeToPNG());
        var courses = new GameObject("Content", typeof(RectTransform));
        fieldInfo a = Card(courses.transform, "k_1_18", "Korea", ""); a.viewURL = "https://img.example/k1.png";
        Card(courses.transform, "k_2_18", "Korea", "");
        fieldInfo c = Card(courses.transform, "k_3_18", "Korea", ""); c.viewURL = "https://img.example/missing.png";

        var prefab = new GameObject("MapButton");
        // The child order Picture (0), Choice (1), Title (2) is what the GetChild indexes below
        // rely on.
        new GameObject("Picture").AddComponent<RawImage>().transform.SetParent(prefab.transform);
        new GameObject("Choice").AddComponent<SelectMapBtn>().transform.SetParent(prefab.transform);
        new GameObject("Title").AddComponent<Text>().transform.SetParent(prefab.transform);
        var pickerGo = new GameObject("SelectMap");
        // The picker stays inactive until its lists are assigned, because activating it runs
        // Awake, which reads the maps folder.
        pickerGo.SetActive(false);
        var picker = pickerGo.AddComponent<SelectMap>();
        picker.prefabs = prefab; picker.content2 = courses;
        picker.no = new List<string>(); picker.prefab_Title = new List<Text>(); picker.prefab_Code = new List<string>();
        picker.prefab_Url = new List<string>(); picker.url = new List<string>(); picker.img = new List<RawImage>();
        pickerGo.SetActive(true);                            // Awake reads the maps folder

        // Buttons are made first, then filled from the cards, then pictures are requested. Buttons
        // follow course order and skip k_2_18, so the second button carries k_3_18.
        picker.Instantiate();
        picker.FieldInfoToPrefab();
        picker.LoadImg();
        Assert.Equal(2, picker.downNum);
        Assert.Equal(2, pickerGo.transform.childCount);
        Assert.Equal("k_3_18", pickerGo.transform.GetChild(1).GetChild(1).GetComponent<SelectMapBtn>().code);
        Assert.Equal("Course k_1_18", pickerGo.transform.GetChild(0).GetChild(2).GetComponent<Text>().text);
        // Waits up to 600 engine steps for both image slots and the first button's texture.
        Engine.RunUntil(() => picker.img.Count == 2 && pickerGo.transform.GetChild(0).GetChild(0).GetComponent<RawImage>().texture != null, 600);
        Texture got = pickerGo.transform.GetChild(0).GetChild(0).GetComponent<RawImage>().texture;
        Assert.NotNull(got);
        // A width of 8 confirms the texture is the PNG served above.
        Assert.Equal(8, got.width);
        // Thirty more steps give the missing picture time to fail; its button keeps no texture.
        Engine.Run(30);
        Assert.Null(pickerGo.transform.GetChild(1).GetChild(0).GetComponent<RawImage>().texture);   // no picture on the server
    }

    [Fact]
    public void PremiumCourseIsKnownByItsCodeAndTerrainWidthAndItsObZonesNameTheHole()
    {
        string res = Path.Combine(Application.dataPath, "Resources");
        Directory.CreateDirectory(res);
        File.WriteAllText(Path.Combine(res, "PremiumCourses.json"),
            "{\"courses\":[{\"mapCode\":\"p_1_18\",\"terrainSizeX\":2110,\"sizeTol\":10,\"genRel\":\"g\",\"obHolesFile\":\"ob_holes.txt\"}]}");
        // Clears the registry's static cache so that it rereads the JSON written just above.
        typeof(PremiumCourseRegistry).GetField("_courses", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, null);
        // Code matching ignores case.
        Assert.True(PremiumCourseRegistry.HasPremiumMap("P_1_18"));
        Assert.False(PremiumCourseRegistry.HasPremiumMap("k_1_18"));

        var map = new GameObject("MapPrefab");
        var terrainGo = new GameObject("Terrain");
        terrainGo.transform.SetParent(map.transform);
        var terrain = terrainGo.AddComponent<Terrain>();
        terrain.terrainData = new TerrainData { heightmapResolution = 33, size = new Vector3(2110f, 100f, 2110f) };
        var pack = new GameObject("Pack").AddComponent<PremiumCourseAssets>();
        // Each line is a zone of x,z points read as fractions of the terrain size. There are two
        // four-point squares and a two-point line.
        pack.obHoles = new TextAsset("0.1,0.1 0.4,0.1 0.4,0.4 0.1,0.4\n0.5,0.5 0.9,0.5 0.9,0.9 0.5,0.9\n0.1,0.1 0.2,0.2");

        // The code is unknown, but a width of 2110 falls within sizeTol 10 of terrainSizeX 2110,
        // so the loaded map is taken to be p_1_18.
        PremiumCourseRegistry.SetLoadedCourse("k_9_18");            // unknown code, but a 2110 m terrain: the premium course
        PremiumCourseRegistry.ConfirmLoadedMap(map);
        Assert.Equal("p_1_18", PremiumCourseRegistry.Current.mapCode);
        Assert.Same(terrain, PremiumCourseRegistry.CurrentTerrain());
        Assert.True(GraceHoleOB.Loaded);
        // 500/2110 ≈ 0.24 lies in the first square (hole 0), and 1500/2110 ≈ 0.71 lies in the
        // second (hole 1). (1000, 300) maps to about (0.47, 0.14), which is in neither, so it gets
        // -1.
        Assert.Equal(0, GraceHoleOB.HoleOf(new Vector3(500f, 0f, 500f)));
        Assert.Equal(1, GraceHoleOB.HoleOf(new Vector3(1500f, 0f, 1500f)));
        Assert.Equal(-1, GraceHoleOB.HoleOf(new Vector3(1000f, 0f, 300f)));
        // Points in two different holes cross holes; a point outside every zone does not.
        Assert.True(GraceHoleOB.IsCrossHole(new Vector3(1500f, 0f, 1500f), new Vector3(500f, 0f, 500f)));
        Assert.False(GraceHoleOB.IsCrossHole(new Vector3(1000f, 0f, 300f), new Vector3(500f, 0f, 500f)));

        // A width of 1500 is far outside 2110 ± 10, so even a premium code leaves no current
        // course.
        terrain.terrainData = new TerrainData { heightmapResolution = 33, size = new Vector3(1500f, 100f, 1500f) };
        PremiumCourseRegistry.SetLoadedCourse("p_1_18");            // the code says premium, the map is another size
        PremiumCourseRegistry.ConfirmLoadedMap(map);
        Assert.Null(PremiumCourseRegistry.Current);
        // Without a current premium course, HoleOf gives -2, which is distinct from the -1 for a
        // point outside every zone.
        Assert.Equal(-2, GraceHoleOB.HoleOf(new Vector3(500f, 0f, 500f)));
    }
}
