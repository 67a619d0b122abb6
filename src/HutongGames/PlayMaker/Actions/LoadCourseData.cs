/*
 * Loads one course's asset bundle from files under the persistent data path and publishes its map
 * prefab plus the numbered green and minimap sprites through FSM variables, after running the
 * prefab through a fixed chain of material, shader, terrain, tree and hole-cup passes. OnEnter can
 * stop early and hand control to OnUpdate in two cases. If the bundle file exists, it first
 * recompresses it asynchronously into an LZ4 copy in the temporary cache. If the file is missing,
 * it asks a LoadAssetBundlesGoogle instance in the scene to fetch it. OnUpdate polls either job
 * against a real-time deadline and then calls OnEnter again with _reenter set, so the private
 * flags carry state across entries. BeginDeferred and EndDeferred bracket that span to hide the
 * avatar and later place it at the tee or show it again. The static _lz4Failed set and the shared
 * static materials outlive a single load.
 */
using System.Collections.Generic;
using UnityEngine;
using System.IO;
using System;

namespace HutongGames.PlayMaker.Actions
{
    [ActionCategory("Terrain")]
    [Tooltip("Resources 폴더에서 특정 코스에 [맵 fbx, 미니맵 이미지, 그린 이미지]를 불러온다. ")]

    public class LoadCourseData : FsmStateAction
    {
        /// <summary>
        /// Output: receives the bundle's "MapPrefab" asset, or GISTerrain's object in GIS test
        /// mode. Every fix-up pass below edits this object, and it stays null when the bundle has
        /// no such asset.
        /// </summary>
        public FsmGameObject MapObject;

        /// <summary>
        /// Output: replaced with the sprites named Minimap1, Minimap2, … in numeric order, stopping
        /// at the first missing number.
        /// </summary>
        [RequiredField]
        [UIHint(UIHint.Variable)]
        public FsmArray MiniMap;//미니맵 로드해서 넣는 grb

        /// <summary>
        /// Output: replaced with the sprites named Green1, Green2, … in numeric order, stopping at
        /// the first missing number.
        /// </summary>
        [RequiredField]
        [UIHint(UIHint.Variable)]
        public FsmArray GreenMap;//그린맵 로드해서 넣는 grb

        /// <summary>
        /// Course code. It is lowercased to form the bundle file name under "maps" and the LZ4 copy
        /// name, and in that form it is the key in _lz4Failed. The download request receives it as
        /// given.
        /// </summary>
        public FsmString CourseIndex;

        /// <summary>
        /// Used only with LocalTest, as a file name under "bundleTest", taken as given without
        /// lowercasing.
        /// </summary>
        public FsmString TestTerrainName;
        /// <summary>
        /// When true, the bundle comes from the "bundleTest" folder and both the LZ4 copy and the
        /// download fallback are skipped.
        /// </summary>
        public bool LocalTest;

        /// <summary>
        /// Used only when GISTest is true, in which case it becomes MapObject and no bundle is
        /// touched.
        /// </summary>
        public FsmGameObject GISTerrain;

        private const string BG_PANORAMA_TEX_GUID = "43a6debdf3ae5ea49a911e504980bac9";

        // 번들이 디스크에 없으면 버킷에서 내려받고, 받은 뒤에 다시 진입해서 로드한다.
        private const float DL_TIMEOUT = 60f;   // 60초 지나도 번들이 안 생기면 포기
        /// <summary>
        /// Set when a download was requested. Past the LZ4 branch, OnUpdate does nothing unless
        /// this is true.
        /// </summary>
        private bool   _awaitingDownload = false;
        /// <summary>
        /// Cleared at the start of every OnEnter. It is set only by OnUpdate after a completed
        /// download, or carried across an LZ4 deferral that starts during that retry entry.
        /// </summary>
        private bool   _isRetryEntry     = false;// 이번 진입이 다운로드 완료 후 재진입(fallback·재다운로드 없이 로드)인지
        /// <summary>
        /// Source bundle path the download is expected to create; its appearance on disk ends the
        /// wait.
        /// </summary>
        private string _pendingPath;
        /// <summary>
        /// Deadline in realtimeSinceStartup seconds, so it keeps counting even when timeScale is
        /// zero.
        /// </summary>
        private float  _dlDeadline;
        /// <summary>
        /// Downloader found in the scene; OnUpdate polls its fileError flag.
        /// </summary>
        private global::LoadAssetBundlesGoogle _dl;

        // LZ4 사본: 로드 시점에 LZ4 사본을 temp에 만들고 그것을 로드한다(원본은 수정하지 않는다).
        private const float LZ4_TIMEOUT = 180f;
        private const string LZ4_STAMP_EXT = ".src"; // 옆에 붙는 원본 검증표식 파일명
        /// <summary>
        /// Non-null only while a recompression started by StartLz4Copy is pending. OnUpdate checks
        /// it before anything else.
        /// </summary>
        private UnityEngine.AssetBundleRecompressOperation _lz4Op;
        /// <summary>
        /// Temporary output file, final copy path, source stamp to write beside the copy, and
        /// lowercased course code of the pending recompression.
        /// </summary>
        private string _lz4Tmp, _lz4Dst, _lz4Stamp, _lz4Code;
        /// <summary>
        /// Real-time deadline for the recompression, LZ4_TIMEOUT seconds after it starts.
        /// </summary>
        private float  _lz4Deadline;
        // OnEnter에서 동기로 끝난 경우와, 비동기로 넘긴 뒤 재진입한 경우를 구분한다.
        private bool _deferredLoad = false;
        /// <summary>
        /// Set by OnUpdate just before it calls OnEnter again, so that re-entry keeps _deferredLoad
        /// instead of resetting it like a fresh FSM entry does.
        /// </summary>
        private bool _reenter = false;

        /// <summary>
        /// Real time of the last successful finish; the failure paths leave it unchanged.
        /// </summary>
        public static float LastFinishRealtime;

        /// <summary>
        /// Lowercased course codes whose LZ4 copy failed to start, finish or open. It is shared by
        /// every instance, and listed codes are loaded from the original file without a new copy
        /// attempt.
        /// </summary>
        private static readonly HashSet<string> _lz4Failed = new HashSet<string>();
        /// <summary>
        /// When true, OnEnter skips the bundle entirely and uses GISTerrain.
        /// </summary>
        public FsmBool GISTest = false;

        /// <summary>
        /// When true, Chain appends progress lines to load_chain.log.
        /// </summary>
        public static bool ChainLogEnabled = false;
        /// <summary>
        /// Stays -1 until SwapBundleSpeedTreeShader gets past its early returns; then it holds the
        /// number of bundle materials whose shader was replaced.
        /// </summary>
        public static int LastSpeedTreeSwapCount = -1;

        // 홀컵 보강용: 프리미엄 맵은 HOLECUP의 컵 마스크가 투명 껍데기 재질이 돼
        // 마개가 사라진다. Resources의 불투명 재질(HoleCupRock)로 바꾼다.
        private static Material s_holeCupRock;

        /// <summary>
        /// Also the threshold for lowering PremiumFringe meshes and for recentring HOLECUP trigger
        /// boxes.
        /// </summary>
        private const float CUP_PROUD_EPS = 0.01f;   // 이보다 크게 솟은 것만 고친다.
        private const float CUP_RIM_PROUD = 0.005f;  // 밑동이 컵 지면에서 몇 mm 떠 있을지.
        private const float FRINGE_TARGET_LIFT = 0.015f; // 지면 위 1.5cm
        /// <summary>
        /// Created lazily on first use and then shared by every later map's terrain colliders.
        /// </summary>
        private static PhysicsMaterial premiumGreenPhys;

        public override void OnEnter()
        {
            // Captures and clears the retry flag at once, so only the single entry after a
            // completed download skips the download fallback.
            bool retryEntry = _isRetryEntry;
            _isRetryEntry = false;
            // A recompression still referenced from an earlier run is dropped, so OnUpdate won't
            // complete it on behalf of this entry.
            _lz4Op = null;
            // A fresh entry from the FSM clears any stale deferral. A re-entry from OnUpdate keeps
            // it, so EndDeferred still runs once this load settles.
            if (!_reenter)
            {
                _deferredLoad = false;
            }
            _reenter = false;

            List<Sprite> greens = new List<Sprite>();
            List<Sprite> minimaps = new List<Sprite>();

            // Unloads every loaded bundle together with the objects loaded from them (true).
            // Loading a bundle that is already loaded fails, so this lets the same course be
            // loaded again.
            AssetBundle.UnloadAllAssetBundles(true);
            // Runs before the GIS shortcut, so the course code is recorded even when no bundle is
            // read.
            PremiumCourseRegistry.SetLoadedCourse(CourseIndex.Value);

            // GIS test mode: the sprite outputs are left untouched and no deferral is started.
            if (GISTest.Value)
            {
                MapObject.Value = GISTerrain.Value;
                Finish();
                return;
            }

            // For example, CourseIndex "AB12" resolves to <persistent>/maps/ab12. The test path
            // uses TestTerrainName without lowercasing.
            string sourcePath = LocalTest
                ? Path.Combine(SgPaths.PersistentDataPath, "bundleTest", TestTerrainName.Value)
                : Path.Combine(SgPaths.PersistentDataPath, "maps", CourseIndex.Value.ToLower());
            string loadPath = sourcePath;

            // The LZ4 copy is only considered for a real course whose source file is already on
            // disk. A missing file falls through to the null-bundle download branch below.
            if (!LocalTest && File.Exists(sourcePath))
            {
                string copyPath = Lz4CopyPath(CourseIndex.Value);
                string stamp = SourceStamp(sourcePath);
                // A copy counts as ready only if its stamp file still matches the source's current
                // length and write time. Otherwise a new copy is started, and if that starts, this
                // entry returns and OnUpdate re-enters when it ends.
                if (Lz4CopyReady(copyPath, stamp))
                {
                    loadPath = copyPath;
                }
                else if (StartLz4Copy(sourcePath, copyPath, stamp))
                {
                    // Keeps the retry flag for the post-copy re-entry, so a bundle that was just
                    // downloaded is not downloaded again if it still fails to open.
                    _isRetryEntry = retryEntry;
                    BeginDeferred();
                    return;
                }
            }

            // LoadFromFile returns null when the file is missing or cannot be read as a bundle.
            AssetBundle bundle = AssetBundle.LoadFromFile(loadPath);
            // The copy failed to open, so it is removed and the original is used. The stamp is
            // deleted before the copy itself, so a copy that cannot be deleted is still not
            // treated as ready later.
            if (bundle == null && loadPath != sourcePath)
            {
                Debug.LogWarning("[LoadCourseData] LZ4 사본 열기 실패 -> 원본으로: " + CourseIndex.Value);
                Chain("lz4 copy OPEN FAIL -> original: " + CourseIndex.Value);
                TryDeleteFile(loadPath + LZ4_STAMP_EXT);
                TryDeleteFile(loadPath);
                // Marks the course so StartLz4Copy refuses it from now on and later entries go
                // straight to the original.
                _lz4Failed.Add(CourseIndex.Value.ToLowerInvariant());
                bundle = AssetBundle.LoadFromFile(sourcePath);
            }

            if (bundle == null)
            {
                // A download is attempted at most once per load. It is skipped on the retry entry,
                // in local test mode, and for an empty code, and in those cases a null bundle ends
                // the action as a failure.
                if (!retryEntry && !LocalTest && !string.IsNullOrEmpty(CourseIndex.Value))
                {
                    _dl = UnityEngine.Object.FindFirstObjectByType<global::LoadAssetBundlesGoogle>();
                    if (_dl != null)
                    {
                        Chain("bundle MISSING: " + CourseIndex.Value + " -> 다운로드 시작");
                        Debug.LogWarning("[LoadCourseData] 번들 없음 -> 다운로드 시작: " + CourseIndex.Value);
                        // OnUpdate re-enters once this exact path exists, so the downloader must
                        // write the bundle to the same maps/<lowercase code> location.
                        _pendingPath = sourcePath;
                        _dlDeadline = Time.realtimeSinceStartup + DL_TIMEOUT;
                        _awaitingDownload = true;
                        _dl.GetBucketObject(CourseIndex.Value);
                        // Starts the deferral only if the LZ4 branch has not already started one
                        // in this span.
                        BeginDeferred();
                        return;
                    }
                    Chain("bundle MISSING: 다운로더(LoadAssetBundlesGoogle) 를 못 찾음 -> 중단");
                }
                Debug.LogError("[LoadCourseData] AssetBundle.LoadFromFile returned null — file missing or corrupt. code=" + CourseIndex.Value);
                Chain("bundle NULL -> 중단: " + CourseIndex.Value);
                // Does something only if a deferral was started. In that case the avatar is shown
                // again instead of being placed at the tee.
                EndDeferred(false);
                Finish();
                return;
            }

            Chain("bundle loaded: " + CourseIndex.Value);
            // A bundle that has no "MapPrefab" asset ends the load as a failure here.
            MapObject.Value = bundle.LoadAsset<GameObject>("MapPrefab");
            Chain("MapPrefab: " + (MapObject.Value != null ? "OK" : "NULL"));
            if (MapObject.Value == null)
            {
                Debug.LogError("[LoadCourseData] MapPrefab not found in bundle. code=" + CourseIndex.Value);
                EndDeferred(false);
                Finish();
                return;
            }
            // The bundle's own shaders are swapped for locally loaded ones before
            // ApplyWindowsFallback runs. Materials given a supported local shader are therefore no
            // longer treated as broken there.
            PremiumCourseRegistry.ConfirmLoadedMap(MapObject.Value);
            FixTreeLodGroups(MapObject.Value);
            SwapBundleSpeedTreeShader(bundle);
            ApplyWindowsFallback(bundle);

            // Maps are tipped -90° about X unless some direct child is named exactly "buildings",
            // in which case the root keeps the identity rotation. Only direct children are
            // checked.
            MapObject.Value.transform.rotation = Quaternion.Euler(-90f, 0f, 0f);
            for (int i = 0; i < MapObject.Value.transform.childCount; i++)
            {
                if (MapObject.Value.transform.GetChild(i).name == "buildings")
                {
                    MapObject.Value.transform.rotation = Quaternion.Euler(0f, 0f, 0f);
                }
            }
            FixBackgroundPosition();
            Chain("rotate/fallback done");
            RemoveCourseReflections();
            Chain("reflections done");
            FixPremiumHoleCups(MapObject.Value);
            Chain("holecups done");
            FixPremiumTerrainPlay(MapObject.Value);
            Chain("terrainplay done");
            PremiumGroundStyle.Apply(MapObject.Value);
            Chain("ortho done");
            MinimapObClip.EnsureExists();
            Chain("minimapclip done");
            // Must follow the passes that read or copy mesh vertices, such as the fringe sampling
            // in FixPremiumTerrainPlay, because afterwards those meshes are no longer readable.
            FreeMeshCpuCopies();

            // Repeated sweeps collect Green{n} and Minimap{n} in numeric order whatever the asset
            // order is. For example, sprites Green2, Green1, Green4: sweep 1 takes Green1, sweep 2
            // takes Green2, sweep 3 finds no Green3 and ends, so Green4 is never taken. A
            // duplicate name is taken once, because the index moves past it.
            Sprite[] sprites = bundle.LoadAllAssets<Sprite>();
            int greenIndex = 1;
            int minimapIndex = 1;
            bool found = true;
            while (found)
            {
                found = false;
                for (int i = 0; i < sprites.Length; i++)
                {
                    if (sprites[i].name == string.Format("Green{0}", greenIndex))
                    {
                        greens.Add(sprites[i]);
                        found = true;
                        greenIndex++;
                    }
                    if (sprites[i].name == string.Format("Minimap{0}", minimapIndex))
                    {
                        minimaps.Add(sprites[i]);
                        found = true;
                        minimapIndex++;
                    }
                }
            }

            // Both outputs are overwritten even when empty, for instance when the bundle holds no
            // numbered sprites.
            MiniMap.Values = minimaps.ToArray();
            GreenMap.Values = greens.ToArray();
            Chain("FINISH: greens=" + greens.Count + " minimaps=" + minimaps.Count);
            LastFinishRealtime = Time.realtimeSinceStartup;
            EndDeferred(true);
            Finish();
        }

        public override void OnUpdate()
        {
            // A pending recompression is handled before the download wait. Each frame returns
            // early until it is done or the deadline passes.
            if (_lz4Op != null)
            {
                if (!_lz4Op.isDone && Time.realtimeSinceStartup < _lz4Deadline)
                {
                    return;
                }
                // A timeout counts as failure. The reason text comes from the operation's result
                // when it finished, or names the timeout otherwise.
                bool success = _lz4Op.isDone && _lz4Op.success;
                string reason = _lz4Op.isDone
                    ? _lz4Op.result.ToString() + " " + _lz4Op.humanReadableResult
                    : "시간초과 " + LZ4_TIMEOUT + "초";
                _lz4Op = null;
                if (success)
                {
                    try
                    {
                        // The old copy is deleted first because File.Move throws when the
                        // destination exists. The stamp is written last, so Lz4CopyReady only
                        // accepts a copy that was fully moved into place.
                        TryDeleteFile(_lz4Dst);
                        File.Move(_lz4Tmp, _lz4Dst);
                        File.WriteAllText(_lz4Dst + LZ4_STAMP_EXT, _lz4Stamp);
                    }
                    catch (Exception ex)
                    {
                        success = false;
                        reason = ex.Message;
                    }
                }
                if (success)
                {
                    Chain("lz4 copy READY: " + _lz4Code);
                }
                else
                {
                    Debug.LogWarning("[LoadCourseData] LZ4 사본 실패 -> 원본으로 연다: " + _lz4Code + " — " + reason);
                    Chain("lz4 copy FAIL -> original: " + _lz4Code + " — " + reason);
                    // Marks the course so the re-entry below cannot start another copy and opens
                    // the original file instead.
                    _lz4Failed.Add(_lz4Code);
                    TryDeleteFile(_lz4Tmp);
                }
                // Re-entry happens on both outcomes. After success, Lz4CopyReady matches the new
                // stamp and the copy is loaded. After failure, _lz4Failed makes OnEnter load the
                // source.
                _reenter = true;
                OnEnter();
                return;
            }

            if (!_awaitingDownload)
            {
                return;
            }

            // Completion is detected only by the file appearing at the expected path.
            if (!string.IsNullOrEmpty(_pendingPath) && File.Exists(_pendingPath))
            {
                _awaitingDownload = false;
                Chain("bundle 다운로드 완료 -> 재시도: " + CourseIndex.Value);
                Debug.Log("[LoadCourseData] 번들 다운로드 완료 -> 재시도: " + CourseIndex.Value);
                // The retry entry may still start an LZ4 copy of the new file. OnEnter carries
                // this flag across that deferral, so the final attempt still skips a second
                // download.
                _isRetryEntry = true;
                _reenter = true;
                OnEnter();
                return;
            }

            // The wait ends as a failure when the downloader reports fileError or DL_TIMEOUT real
            // seconds pass, whichever comes first.
            bool fileError = _dl != null && _dl.fileError;
            if (fileError || Time.realtimeSinceStartup > _dlDeadline)
            {
                _awaitingDownload = false;
                string reason = fileError
                    ? "다운로드 실패(fileError — 구독 게이트/네트워크/404)"
                    : "다운로드 시간초과 " + DL_TIMEOUT + "초";
                Chain("bundle " + reason + " -> 중단: " + CourseIndex.Value);
                Debug.LogError("[LoadCourseData] " + reason + " — " + CourseIndex.Value);
                EndDeferred(false);
                Finish();
            }
        }

        public override void OnExit()
        {
            // Leaving the state while a copy or download is still pending ends the deferral as
            // unsuccessful, which shows the avatar again when this is the course-entry state.
            if (_deferredLoad)
            {
                EndDeferred(false);
            }
        }

        private void BeginDeferred()
        {
            // Idempotent, so an LZ4 copy followed by a download in the same span hides the avatar
            // only once.
            if (_deferredLoad)
            {
                return;
            }
            _deferredLoad = true;
            if (IsCourseEntry())
            {
                CourseLateLoadPlacement.HideAvatar();
            }
        }

        private void EndDeferred(bool loaded)
        {
            // Without an open deferral this does nothing, so a load that finished synchronously
            // never moves the avatar.
            if (!_deferredLoad)
            {
                return;
            }
            _deferredLoad = false;
            if (!IsCourseEntry())
            {
                return;
            }
            // A successful deferred load places the avatar at the tee; a failed one only makes it
            // visible again.
            if (loaded)
            {
                CourseLateLoadPlacement.PlaceAtTeeAfterLoad();
                return;
            }
            CourseLateLoadPlacement.ShowAvatar();
        }

        private bool IsCourseEntry()
        {
            // Avatar handling applies only when this action runs in a state named exactly "Load
            // course data".
            return State != null && State.Name == "Load course data";
        }

        private static void Chain(string s)
        {
            // Logging is off unless ChainLogEnabled is set. Any file error while appending is
            // swallowed, so logging cannot interrupt a load.
            if (!ChainLogEnabled)
            {
                return;
            }
            try
            {
                File.AppendAllText(Path.Combine(SgPaths.PersistentDataPath, "load_chain.log"),
                    DateTime.Now.ToString("HH:mm:ss.fff") + "  " + s + "\n");
            }
            catch
            {
            }
        }

        private static string Lz4CopyPath(string code)
        {
            // For example, code "AB12" gives <temporaryCachePath>/maps_lz4/ab12. The copy lives in
            // the cache, and the source file is never rewritten.
            return Path.Combine(Application.temporaryCachePath, "maps_lz4", code.ToLowerInvariant());
        }

        /// <summary>
        /// The stamp is "length|UTC write ticks". A source file of 1,000 bytes gives "1000|"
        /// followed by its write ticks, so any change in size or write time invalidates the copy.
        /// It returns null when the file can't be inspected, and OnEnter then skips the copy.
        /// </summary>
        private static string SourceStamp(string src)
        {
            try
            {
                FileInfo info = new FileInfo(src);
                return info.Length + "|" + info.LastWriteTimeUtc.Ticks;
            }
            catch
            {
                return null;
            }
        }

        private static bool Lz4CopyReady(string dst, string stamp)
        {
            try
            {
                // All four checks must hold; a read error also counts as not ready.
                return stamp != null
                    && File.Exists(dst)
                    && File.Exists(dst + LZ4_STAMP_EXT)
                    && File.ReadAllText(dst + LZ4_STAMP_EXT) == stamp;
            }
            catch
            {
                return false;
            }
        }

        private bool StartLz4Copy(string src, string dst, string stamp)
        {
            string code = CourseIndex.Value.ToLowerInvariant();
            // A null stamp or a code already in _lz4Failed means no copy, and OnEnter then loads
            // the original.
            if (stamp == null || _lz4Failed.Contains(code))
            {
                return false;
            }
            try
            {
                string dir = Path.GetDirectoryName(dst);
                Directory.CreateDirectory(dir);
                // The old stamp is removed before anything else, so a copy that is about to be
                // replaced is never accepted as ready in the meantime.
                TryDeleteFile(dst + LZ4_STAMP_EXT);
                // Leftover temporary outputs for this course older than 10 minutes are deleted.
                // Newer ones are kept.
                foreach (string stale in Directory.GetFiles(dir, code + ".*.tmp"))
                {
                    if ((DateTime.UtcNow - File.GetLastWriteTimeUtc(stale)).TotalMinutes > 10d)
                    {
                        TryDeleteFile(stale);
                    }
                }
                // The tick count makes each attempt's temporary name unique, for example
                // ab12.<ticks>.tmp, so it matches the cleanup pattern above.
                _lz4Tmp = dst + "." + DateTime.UtcNow.Ticks + ".tmp";
                // Recompresses to LZ4 with an expected CRC of 0, meaning no CRC check.
                _lz4Op = AssetBundle.RecompressAssetBundleAsync(src, _lz4Tmp, BuildCompression.LZ4Runtime, 0u, UnityEngine.ThreadPriority.Normal);
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[LoadCourseData] LZ4 사본 시작 실패 -> 원본으로: " + code + " — " + ex.Message);
                _lz4Op = null;
            }
            // Any failure to start marks the course as failed, so later entries load the original
            // without retrying.
            if (_lz4Op == null)
            {
                _lz4Failed.Add(code);
                return false;
            }
            _lz4Dst = dst;
            _lz4Stamp = stamp;
            _lz4Code = code;
            _lz4Deadline = Time.realtimeSinceStartup + LZ4_TIMEOUT;
            Chain("lz4 copy START: " + code);
            return true;
        }

        private static void TryDeleteFile(string p)
        {
            try
            {
                // Best effort: a missing path is ignored and delete errors are swallowed.
                if (!string.IsNullOrEmpty(p) && File.Exists(p))
                {
                    File.Delete(p);
                }
            }
            catch
            {
            }
        }

        private void FixPremiumHoleCups(GameObject map)
        {
            if (map == null)
            {
                return;
            }
            // Only renderers on objects named exactly "HOLECUP" whose shared material name
            // contains "mask" in any case get the HoleCupRock material, loaded once and cached
            // statically. The renderer is enabled even if that material can't be loaded.
            // FixPremiumTerrainPlay may later disable it again if it stands above the ground.
            foreach (MeshRenderer renderer in map.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (renderer == null || renderer.transform.name != "HOLECUP" || renderer.sharedMaterial == null)
                {
                    continue;
                }
                if (!renderer.sharedMaterial.name.ToLower().Contains("mask"))
                {
                    continue;
                }
                if (s_holeCupRock == null)
                {
                    s_holeCupRock = Resources.Load<Material>("HoleCupRock");
                }
                if (s_holeCupRock != null)
                {
                    renderer.sharedMaterial = s_holeCupRock;
                }
                renderer.enabled = true;
            }
        }

        private void FixPremiumTerrainPlay(GameObject map)
        {
            if (map == null)
            {
                return;
            }
            // May be null. A null course skips fringe styling and terrain friction, but the
            // geometry fixes below still run.
            PremiumCourseDef course = PremiumCourseRegistry.Current;

            Terrain terrain = null;
            // The first Terrain with data is the reference ground for every height sample below; a
            // map without one skips this whole pass.
            foreach (Terrain t in map.GetComponentsInChildren<Terrain>(true))
            {
                if (t != null && t.terrainData != null)
                {
                    terrain = t;
                    break;
                }
            }
            if (terrain == null)
            {
                return;
            }

            foreach (Transform fringe in map.GetComponentsInChildren<Transform>(true))
            {
                if (fringe == null || fringe.name != "PremiumFringe")
                {
                    continue;
                }
                // Assigning a tag that isn't defined in the project throws, so failures are
                // ignored and the object keeps its old tag.
                if (fringe.tag != "Green")
                {
                    try
                    {
                        fringe.gameObject.tag = "Green";
                    }
                    catch (Exception)
                    {
                    }
                }
                try
                {
                    MeshFilter filter = fringe.GetComponent<MeshFilter>();
                    if (filter != null && filter.sharedMesh != null)
                    {
                        Vector3[] vertices = filter.sharedMesh.vertices;
                        double sum = 0d;
                        int samples = 0;
                        // Estimates how far the fringe floats by averaging world height above the
                        // terrain over every 7th vertex. For example, an average of 0.040 m gives
                        // a drop of 0.040 − 0.015 = 0.025, which exceeds 0.01, so the fringe is
                        // lowered by 0.025. An average of 0.020 gives 0.005 and nothing changes.
                        for (int i = 0; i < vertices.Length; i += 7)
                        {
                            Vector3 world = fringe.TransformPoint(vertices[i]);
                            sum += world.y - (terrain.transform.position.y + terrain.SampleHeight(world));
                            samples++;
                        }
                        if (samples > 0)
                        {
                            float drop = (float)(sum / samples) - FRINGE_TARGET_LIFT;
                            if (drop > CUP_PROUD_EPS)
                            {
                                // With a MeshCollider, only a lowered copy of the mesh goes to the
                                // collider and the visible mesh stays where it is. Without one,
                                // the whole object is moved down.
                                MeshCollider meshCollider = fringe.GetComponent<MeshCollider>();
                                if (meshCollider != null)
                                {
                                    Mesh source = filter.sharedMesh;
                                    Mesh lowered = UnityEngine.Object.Instantiate(source);
                                    lowered.name = source.name + "_collider_low";
                                    Vector3[] loweredVertices = lowered.vertices;
                                    for (int i = 0; i < loweredVertices.Length; i++)
                                    {
                                        // The drop is subtracted from the mesh's local y values.
                                        loweredVertices[i].y -= drop;
                                    }
                                    lowered.SetVertices(loweredVertices);
                                    lowered.RecalculateBounds();
                                    meshCollider.sharedMesh = lowered;
                                }
                                else
                                {
                                    fringe.position -= new Vector3(0f, drop, 0f);
                                }
                            }
                        }
                    }
                }
                catch (Exception)
                {
                }
                try
                {
                    MeshRenderer fringeRenderer = fringe.GetComponent<MeshRenderer>();
                    if (fringeRenderer != null && course != null)
                    {
                        PremiumFringeStyle.Apply(fringeRenderer, course.fringeColor);
                    }
                }
                catch (Exception)
                {
                }
            }

            // HOLECUP trigger boxes whose local center sits more than 0.01 above the origin are
            // recentred to y = 0; x and z are kept.
            foreach (BoxCollider box in map.GetComponentsInChildren<BoxCollider>(true))
            {
                if (box == null || !box.isTrigger || box.transform.name != "HOLECUP" || box.center.y <= CUP_PROUD_EPS)
                {
                    continue;
                }
                Vector3 center = box.center;
                center.y = 0f;
                box.center = center;
            }

            foreach (Transform cup in map.GetComponentsInChildren<Transform>(true))
            {
                if (cup == null || cup.name != "HOLECUP")
                {
                    continue;
                }
                // Ground height is sampled at the cup's own position and used both for hiding the
                // cup and for sinking its Hole.
                float groundY = terrain.transform.position.y + terrain.SampleHeight(cup.position);
                try
                {
                    MeshRenderer cupRenderer = cup.GetComponent<MeshRenderer>();
                    // A cup mesh whose top rises more than 0.01 above the ground is hidden,
                    // including one just given HoleCupRock by FixPremiumHoleCups.
                    if (cupRenderer != null && cupRenderer.enabled && cupRenderer.bounds.max.y > groundY + CUP_PROUD_EPS)
                    {
                        cupRenderer.enabled = false;
                    }
                    foreach (Transform hole in cup.GetComponentsInChildren<Transform>(true))
                    {
                        if (hole == null || hole.name != "Hole")
                        {
                            continue;
                        }
                        Renderer holeRenderer = hole.GetComponent<Renderer>();
                        if (holeRenderer != null)
                        {
                            // Sinks the Hole so its top sits CUP_RIM_PROUD above the ground. For
                            // example, with ground 10.000 and top 10.050, excess = 10.050 − 10.005
                            // = 0.045, which is greater than 0.01, so it moves down 0.045.
                            float excess = holeRenderer.bounds.max.y - (groundY + CUP_RIM_PROUD);
                            if (excess > CUP_PROUD_EPS)
                            {
                                hole.position -= new Vector3(0f, excess, 0f);
                            }
                        }
                        // Only the first descendant named "Hole" is considered, whether or not it
                        // has a renderer.
                        break;
                    }
                }
                catch (Exception)
                {
                }
            }

            if (course != null)
            {
                FixPremiumTerrainFriction(map);
            }
        }

        /// <summary>
        /// Gives every terrain collider that has no physics material the shared runtime material,
        /// and returns how many were changed. Colliders that already have a material are left as
        /// they are.
        /// </summary>
        private int FixPremiumTerrainFriction(GameObject map)
        {
            int count = 0;
            foreach (TerrainCollider collider in map.GetComponentsInChildren<TerrainCollider>(true))
            {
                if (collider == null || collider.sharedMaterial != null)
                {
                    continue;
                }
                if (premiumGreenPhys == null)
                {
                    premiumGreenPhys = new PhysicsMaterial("Green (runtime)");
                    premiumGreenPhys.dynamicFriction = 0.3f;
                    premiumGreenPhys.staticFriction = 0.4f;
                    premiumGreenPhys.bounciness = 0f;
                    // Multiply combines these values with the other collider's material by
                    // product; for example 0.3 against 0.5 gives 0.15 dynamic friction.
                    premiumGreenPhys.frictionCombine = PhysicsMaterialCombine.Multiply;
                    premiumGreenPhys.bounceCombine = PhysicsMaterialCombine.Multiply;
                }
                collider.sharedMaterial = premiumGreenPhys;
                count++;
            }
            return count;
        }

        /// <summary>
        /// Turns off gloss on terrain templates and layers and on every renderer material except
        /// those whose renderer or material name is reflection-exempt. For example, a renderer
        /// "Tree_01" is skipped entirely, while a material "LeafMat" is skipped only on its own
        /// slot.
        /// </summary>
        private void RemoveCourseReflections()
        {
            if (MapObject.Value == null)
            {
                return;
            }
            foreach (Terrain terrain in MapObject.Value.GetComponentsInChildren<Terrain>(true))
            {
                if (terrain == null)
                {
                    continue;
                }
                if (terrain.materialTemplate != null)
                {
                    KillGloss(terrain.materialTemplate);
                }
                TerrainData data = terrain.terrainData;
                if (data != null && data.terrainLayers != null)
                {
                    foreach (TerrainLayer layer in data.terrainLayers)
                    {
                        if (layer == null)
                        {
                            continue;
                        }
                        layer.smoothness = 0f;
                        layer.metallic = 0f;
                        layer.specular = Color.black;
                    }
                }
            }

            foreach (Renderer renderer in MapObject.Value.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer == null)
                {
                    continue;
                }
                string rendererName = renderer.name != null ? renderer.name.ToLower() : "";
                bool skipRenderer = IsReflectionExempt(rendererName);
                foreach (Material mat in renderer.sharedMaterials)
                {
                    if (mat == null)
                    {
                        continue;
                    }
                    string matName = mat.name != null ? mat.name.ToLower() : "";
                    if (!skipRenderer && !IsReflectionExempt(matName))
                    {
                        KillGloss(mat);
                    }
                }
            }
        }

        private static bool IsReflectionExempt(string lowerName)
        {
            // Plain substring tests on an already lowercased name, so "BackgroundHills"
            // (lowercased) matches through "background".
            return lowerName.Contains("tree") || lowerName.Contains("leaf") || lowerName.Contains("bark")
                || lowerName.Contains("background") || lowerName.Contains("panorama") || lowerName.Contains("sky")
                || lowerName.Contains("water") || lowerName.Contains("cloud");
        }

        private static void KillGloss(Material m)
        {
            if (m == null)
            {
                return;
            }
            // Each property is set only if the shader has it. The numbered variants 0 to 3 below
            // cover shaders that expose per-layer properties.
            if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", 0f);
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", 0f);
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0f);
            if (m.HasProperty("_SpecularHighlights")) m.SetFloat("_SpecularHighlights", 0f);
            if (m.HasProperty("_EnvironmentReflections")) m.SetFloat("_EnvironmentReflections", 0f);
            for (int i = 0; i < 4; i++)
            {
                string smoothness = "_Smoothness" + i;
                string metallic = "_Metallic" + i;
                string diffuseHasAlpha = "_DiffuseHasAlpha" + i;
                string specular = "_Specular" + i;
                if (m.HasProperty(smoothness)) m.SetFloat(smoothness, 0f);
                if (m.HasProperty(metallic)) m.SetFloat(metallic, 0f);
                if (m.HasProperty(diffuseHasAlpha)) m.SetFloat(diffuseHasAlpha, 0f);
                if (m.HasProperty(specular)) m.SetColor(specular, Color.black);
            }
            // The keywords are flipped whatever shader the material uses.
            m.DisableKeyword("_SPECULARHIGHLIGHTS_ON");
            m.DisableKeyword("_ENVIRONMENTREFLECTIONS_ON");
            m.EnableKeyword("_SPECULARHIGHLIGHTS_OFF");
            m.EnableKeyword("_ENVIRONMENTREFLECTIONS_OFF");
        }

        private void FreeMeshCpuCopies()
        {
            if (MapObject.Value == null)
            {
                return;
            }
            // Meshes used by a MeshCollider are collected first and left readable, so only
            // render-only meshes lose their CPU copies.
            HashSet<Mesh> colliderMeshes = new HashSet<Mesh>();
            foreach (MeshCollider collider in MapObject.Value.GetComponentsInChildren<MeshCollider>(true))
            {
                if (collider != null && collider.sharedMesh != null)
                {
                    colliderMeshes.Add(collider.sharedMesh);
                }
            }
            foreach (MeshFilter filter in MapObject.Value.GetComponentsInChildren<MeshFilter>(true))
            {
                Mesh mesh = filter != null ? filter.sharedMesh : null;
                if (mesh == null || !mesh.isReadable || colliderMeshes.Contains(mesh))
                {
                    continue;
                }
                try
                {
                    // Passing true uploads the mesh and drops its CPU-side data, which makes the
                    // mesh non-readable from then on. Errors are ignored and the mesh stays as it
                    // was.
                    mesh.UploadMeshData(true);
                }
                catch (Exception)
                {
                }
            }
        }

        private void ApplyWindowsFallback(AssetBundle request)
        {
            if (MapObject.Value == null)
            {
                return;
            }
            // URP Lit falls back to Standard when it can't be found. URP Unlit has no fallback,
            // and the steps that need it are skipped when it is null.
            Shader urpLit = Shader.Find("Universal Render Pipeline/Lit");
            if (urpLit == null)
            {
                urpLit = Shader.Find("Standard");
            }
            Shader urpUnlit = Shader.Find("Universal Render Pipeline/Unlit");

            Material[] treeFallbacks = Resources.LoadAll<Material>("TreeFallback");
            List<Material> treeCycle = new List<Material>();
            List<Material> bgCycle = new List<Material>();
            List<Material> autumnCycle = new List<Material>();

            if (treeFallbacks != null)
            {
                for (int i = 0; i < treeFallbacks.Length; i++)
                {
                    Material fallback = treeFallbacks[i];
                    if (fallback == null)
                    {
                        continue;
                    }
                    // Fallback materials with a working shader are used as they are. A broken one
                    // is rebuilt on urpLit with its texture and color and an alpha cutout, and
                    // named with a "_Fixed" suffix. Only the local array changes, not the
                    // Resources asset.
                    Shader shader = fallback.shader;
                    if (shader != null && shader.name != "Hidden/InternalErrorShader" && shader.isSupported)
                    {
                        continue;
                    }
                    if (urpLit == null)
                    {
                        continue;
                    }
                    Texture tex = GetMainTex(fallback);
                    Color color = fallback.HasProperty("_BaseColor") ? fallback.GetColor("_BaseColor")
                        : fallback.HasProperty("_Color") ? fallback.GetColor("_Color") : Color.white;
                    Material fixedMat = new Material(urpLit) { name = fallback.name + "_Fixed" };
                    SetMainTex(fixedMat, tex);
                    if (fixedMat.HasProperty("_BaseColor")) fixedMat.SetColor("_BaseColor", color);
                    if (fixedMat.HasProperty("_Color")) fixedMat.SetColor("_Color", color);
                    EnableAlphaCutout(fixedMat);
                    treeFallbacks[i] = fixedMat;
                }
                foreach (Material mat in treeFallbacks)
                {
                    if (mat == null)
                    {
                        continue;
                    }
                    // Strips the 6-character "_Fixed" suffix before matching, so a rebuilt
                    // "c02_tree_Fixed" still joins the tree cycle.
                    string lower = mat.name.EndsWith("_Fixed") ? mat.name.Substring(0, mat.name.Length - 6).ToLower() : mat.name.ToLower();
                    if (lower == "c02_tree" || lower == "c02_tree_01")
                    {
                        treeCycle.Add(mat);
                    }
                    else if (lower.StartsWith("tree_bg"))
                    {
                        bgCycle.Add(mat);
                    }
                    else if (lower == "c03_tree_01" || lower == "c03_tree_02")
                    {
                        autumnCycle.Add(mat);
                    }
                }
            }

            Texture2D fairwayTex = Resources.Load<Texture2D>("GroundFallback/fairway");
            Texture2D greenTex = Resources.Load<Texture2D>("GroundFallback/green");
            Texture2D roughTex = Resources.Load<Texture2D>("GroundFallback/rough");
            Texture2D bunkerTex = Resources.Load<Texture2D>("GroundFallback/bunker");
            Color roughColor = new Color(0.28f, 0.32f, 0.12f, 1f);

            // Applies the ground texture with 50×50 tiling only when the material has _BaseMap_ST.
            // Gloss is removed even when the texture failed to load.
            Action<Material, Texture2D> applyGround = (m, t) =>
            {
                if (m == null)
                {
                    return;
                }
                if (t != null)
                {
                    SetMainTex(m, t);
                    if (m.HasProperty("_BaseMap_ST"))
                    {
                        m.SetTextureScale("_BaseMap", new Vector2(50f, 50f));
                    }
                }
                RemoveGloss(m);
            };

            // 티 박스 표시용 Cube는 보이지 않게 하고 콜라이더를 끈다.
            foreach (Transform cube in MapObject.Value.GetComponentsInChildren<Transform>(true))
            {
                if (cube.name != "Cube")
                {
                    continue;
                }
                Transform tee = cube.parent;
                if (tee == null || !tee.name.StartsWith("TEE"))
                {
                    continue;
                }
                Transform hole = tee.parent;
                if (hole == null || !hole.name.StartsWith("HOLE"))
                {
                    continue;
                }
                Renderer cubeRenderer = cube.GetComponent<Renderer>();
                if (cubeRenderer != null)
                {
                    Material mat = cubeRenderer.sharedMaterial;
                    if (mat != null)
                    {
                        if (urpUnlit != null)
                        {
                            mat.shader = urpUnlit;
                        }
                        MakeTransparentInvisible(mat);
                    }
                }
                Collider cubeCollider = cube.GetComponent<Collider>();
                if (cubeCollider != null && cubeCollider.enabled)
                {
                    cubeCollider.enabled = false;
                }
            }

            bool hasTerrain = MapObject.Value.GetComponentInChildren<Terrain>(true) != null;
            Renderer rootRenderer = MapObject.Value.GetComponent<Renderer>();
            // When the map has no Terrain, every material slot on an enabled root renderer is
            // replaced with a new rough material tiled 200×200. The root renderer is then excluded
            // from the per-renderer pass below.
            if (!hasTerrain && rootRenderer != null && rootRenderer.enabled && urpLit != null)
            {
                Material[] rootMats = rootRenderer.sharedMaterials;
                for (int i = 0; i < rootMats.Length; i++)
                {
                    Material rough = new Material(urpLit) { name = string.Format("RoughRoot_{0}", i) };
                    if (roughTex != null)
                    {
                        SetMainTex(rough, roughTex);
                        if (rough.HasProperty("_BaseMap_ST"))
                        {
                            rough.SetTextureScale("_BaseMap", new Vector2(200f, 200f));
                        }
                    }
                    if (rough.HasProperty("_BaseColor")) rough.SetColor("_BaseColor", roughColor);
                    if (rough.HasProperty("_Color")) rough.SetColor("_Color", roughColor);
                    RemoveGloss(rough);
                    rootMats[i] = rough;
                }
                rootRenderer.sharedMaterials = rootMats;
            }

            foreach (Renderer renderer in MapObject.Value.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer == rootRenderer)
                {
                    continue;
                }
                string lowerName = renderer.name != null ? renderer.name.ToLower() : "";
                // A renderer named exactly "background" in any case goes to FixBackgroundMaterial
                // before the invisibility test, so it stays enabled.
                if (lowerName == "background")
                {
                    FixBackgroundMaterial(renderer, urpUnlit);
                    continue;
                }
                if (IsInvisibleIntent(renderer, lowerName))
                {
                    renderer.enabled = false;
                    continue;
                }

                bool isTree = lowerName.Contains("tree");
                bool isRough = ClassifyRough(renderer, lowerName);
                Material[] mats = renderer.sharedMaterials;
                bool changed = false;
                // Only the local slot array is edited, and it is written back to the renderer once
                // at the end if anything changed.
                for (int i = 0; i < mats.Length; i++)
                {
                    Material mat = mats[i];
                    if (mat == null)
                    {
                        if (isTree && treeCycle.Count > 0)
                        {
                            // Empty slots on trees are filled from the c02_tree fallbacks in turn. For
                            // example, with 2 fallbacks, slot 3 gets index 3 % 2 = 1.
                            mats[i] = treeCycle[i % treeCycle.Count];
                        }
                        else if (urpLit != null)
                        {
                            // Non-tree empty slots get a new URP material in a muted green-grey,
                            // with a name made from the renderer name and slot index.
                            mats[i] = new Material(urpLit)
                            {
                                name = string.Format("AutoDefault_{0}_{1}", renderer.name, i),
                                color = new Color(0.6f, 0.7f, 0.5f)
                            };
                        }
                        changed = true;
                        continue;
                    }

                    string matName = mat.name != null ? mat.name.ToLower() : "";
                    // Ground texturing is chosen by the first matching substring in this order.
                    // "rough_fairway" counts as rough, "evergreen" is never treated as green, and
                    // "tee" is ignored when the name also contains "tree".
                    if (matName.Contains("rough"))
                    {
                        applyGround(mat, roughTex);
                        if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", roughColor);
                        if (mat.HasProperty("_Color")) mat.SetColor("_Color", roughColor);
                    }
                    else if (matName.Contains("fairway"))
                    {
                        applyGround(mat, fairwayTex);
                    }
                    else if (matName.Contains("green") && !matName.Contains("evergreen"))
                    {
                        applyGround(mat, greenTex);
                    }
                    else if (matName.Contains("bunker"))
                    {
                        applyGround(mat, bunkerTex);
                    }
                    else if (matName.Contains("tee") && !matName.Contains("tree"))
                    {
                        applyGround(mat, fairwayTex);
                    }

                    Shader shader = mat.shader;
                    string shaderName = shader != null ? shader.name : "(null)";
                    bool broken = shader == null || shaderName == "Hidden/InternalErrorShader" || !shader.isSupported;

                    // A renderer whose name contains "tree" ends its slot here unless its shader
                    // is broken and urpLit is null; only then does it reach the general shader
                    // handling below.
                    if (isTree)
                    {
                        Texture tex = GetMainTex(mat);
                        // A tree slot without a texture is replaced from the tree cycle by slot
                        // index. For example, with 2 cycle materials, slot 3 gets 3 % 2 = 1.
                        if (tex == null && treeCycle.Count > 0)
                        {
                            mats[i] = treeCycle[i % treeCycle.Count];
                            changed = true;
                            continue;
                        }
                        if (broken && urpLit != null)
                        {
                            mat.shaderKeywords = new string[0];
                            mat.shader = urpLit;
                            SetMainTex(mat, tex);
                            EnableAlphaCutout(mat);
                            changed = true;
                            continue;
                        }
                        if (!broken)
                        {
                            // A working tree shader is re-resolved by name through Shader.Find and
                            // assigned only when the result is supported.
                            Shader found = Shader.Find(shaderName);
                            if (found != null && found.isSupported)
                            {
                                mat.shader = found;
                                changed = true;
                            }
                            continue;
                        }
                    }

                    if (!broken)
                    {
                        // Shader Graph and URP shaders are re-resolved by name. Any other working
                        // shader, such as built-in Standard, is moved to urpLit.
                        if (shaderName.StartsWith("Shader Graphs/", StringComparison.OrdinalIgnoreCase)
                            || shaderName.StartsWith("Universal Render Pipeline/", StringComparison.OrdinalIgnoreCase)
                            || shaderName.StartsWith("URP/", StringComparison.OrdinalIgnoreCase))
                        {
                            bool isStockUrp = shaderName == "Universal Render Pipeline/Lit"
                                || shaderName == "Universal Render Pipeline/Simple Lit"
                                || shaderName == "Universal Render Pipeline/Unlit";
                            Shader found = Shader.Find(shaderName);
                            if (found != null && found.isSupported)
                            {
                                if (isStockUrp)
                                {
                                    // Clearing the keywords for a stock URP shader would drop its
                                    // surface settings, so base map, base color, transparency and
                                    // render queue are read first and restored after the switch. A
                                    // transparent material with queue 0 or below gets 3000.
                                    Texture baseMap = mat.HasProperty("_BaseMap") ? mat.GetTexture("_BaseMap") : null;
                                    Color baseColor = mat.HasProperty("_BaseColor") ? mat.GetColor("_BaseColor") : Color.white;
                                    bool transparent = mat.IsKeywordEnabled("_SURFACE_TYPE_TRANSPARENT");
                                    int renderQueue = mat.renderQueue;
                                    mat.shaderKeywords = new string[0];
                                    mat.shader = found;
                                    if (baseMap != null && mat.HasProperty("_BaseMap"))
                                    {
                                        mat.SetTexture("_BaseMap", baseMap);
                                    }
                                    if (mat.HasProperty("_BaseColor"))
                                    {
                                        mat.SetColor("_BaseColor", baseColor);
                                    }
                                    if (transparent)
                                    {
                                        mat.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
                                        if (mat.HasProperty("_Surface"))
                                        {
                                            mat.SetFloat("_Surface", 1f);
                                        }
                                        mat.renderQueue = renderQueue > 0 ? renderQueue : 3000;
                                    }
                                }
                                else
                                {
                                    mat.shader = found;
                                }
                            }
                            else if (urpLit != null)
                            {
                                mat.shaderKeywords = new string[0];
                                mat.shader = urpLit;
                            }
                        }
                        else if (urpLit != null)
                        {
                            mat.shader = urpLit;
                        }
                        // Marked as changed in every working-shader case, even when the same
                        // shader is reassigned.
                        changed = true;
                    }
                    else
                    {
                        // For a broken shader, a working shader of the same name is preferred.
                        // Next, names mentioning Transparent, Unlit or Cutout become invisible
                        // unlit materials; anything else gets urpLit.
                        Shader found = Shader.Find(shaderName);
                        if (found != null && found.name != "Hidden/InternalErrorShader" && found.isSupported)
                        {
                            mat.shader = found;
                            changed = true;
                        }
                        else if ((shaderName.IndexOf("Transparent", StringComparison.OrdinalIgnoreCase) >= 0
                                  || shaderName.IndexOf("Unlit", StringComparison.OrdinalIgnoreCase) >= 0
                                  || shaderName.IndexOf("Cutout", StringComparison.OrdinalIgnoreCase) >= 0)
                                 && urpUnlit != null)
                        {
                            mat.shader = urpUnlit;
                            MakeTransparentInvisible(mat);
                            changed = true;
                        }
                        else if (urpLit != null)
                        {
                            mat.shader = urpLit;
                            changed = true;
                        }
                    }
                }
                if (changed)
                {
                    renderer.sharedMaterials = mats;
                }

                // On a rough-classified renderer, every slot not already named rough is replaced
                // by a copy tinted and textured as rough. The original material is untouched,
                // since a new Material is made from it.
                if (isRough)
                {
                    Material[] roughMats = renderer.sharedMaterials;
                    bool roughChanged = false;
                    for (int i = 0; i < roughMats.Length; i++)
                    {
                        Material mat = roughMats[i];
                        if (mat == null)
                        {
                            continue;
                        }
                        if (mat.name != null && mat.name.ToLower().Contains("rough"))
                        {
                            continue;
                        }
                        Material dark = new Material(mat) { name = mat.name + "_RoughDark" };
                        if (roughTex != null)
                        {
                            SetMainTex(dark, roughTex);
                            if (dark.HasProperty("_BaseMap_ST"))
                            {
                                dark.SetTextureScale("_BaseMap", new Vector2(50f, 50f));
                            }
                        }
                        if (dark.HasProperty("_BaseColor")) dark.SetColor("_BaseColor", roughColor);
                        if (dark.HasProperty("_Color")) dark.SetColor("_Color", roughColor);
                        RemoveGloss(dark);
                        roughMats[i] = dark;
                        roughChanged = true;
                    }
                    if (roughChanged)
                    {
                        renderer.sharedMaterials = roughMats;
                    }
                }
            }

            // 같은 이름의 나무 재질에 TreeFallback 텍스처를 입히고 알파 컷아웃으로 바꾼다.
            Dictionary<string, Texture> fallbackTextures = new Dictionary<string, Texture>(StringComparer.OrdinalIgnoreCase);
            if (treeFallbacks != null)
            {
                foreach (Material fallback in treeFallbacks)
                {
                    if (fallback == null)
                    {
                        continue;
                    }
                    Texture tex = GetMainTex(fallback);
                    if (tex == null || fallback.name == null)
                    {
                        continue;
                    }
                    string key = fallback.name.EndsWith("_Fixed")
                        ? fallback.name.Substring(0, fallback.name.Length - 6)
                        : fallback.name;
                    if (!fallbackTextures.ContainsKey(key))
                    {
                        fallbackTextures[key] = tex;
                    }
                }
            }
            if (fallbackTextures.Count > 0)
            {
                foreach (Renderer renderer in MapObject.Value.GetComponentsInChildren<Renderer>(true))
                {
                    if (renderer == null)
                    {
                        continue;
                    }
                    Material[] mats = renderer.sharedMaterials;
                    bool changed = false;
                    for (int i = 0; i < mats.Length; i++)
                    {
                        Material mat = mats[i];
                        Texture tex;
                        // Only materials whose full name equals a fallback name are changed. They
                        // become opaque alpha-tested, and the cutoff is raised to 0.4 only when it
                        // is below 0.1.
                        if (mat == null || mat.name == null || !fallbackTextures.TryGetValue(mat.name, out tex) || tex == null)
                        {
                            continue;
                        }
                        SetMainTex(mat, tex);
                        if (mat.HasProperty("_Surface"))
                        {
                            mat.SetFloat("_Surface", 0f);
                        }
                        mat.DisableKeyword("_SURFACE_TYPE_TRANSPARENT");
                        mat.EnableKeyword("_ALPHATEST_ON");
                        if (mat.HasProperty("_AlphaClip"))
                        {
                            mat.SetFloat("_AlphaClip", 1f);
                        }
                        if (mat.HasProperty("_Cutoff") && mat.GetFloat("_Cutoff") < 0.1f)
                        {
                            mat.SetFloat("_Cutoff", 0.4f);
                        }
                        // 2450 is the standard AlphaTest queue.
                        mat.renderQueue = 2450;
                        changed = true;
                    }
                    if (changed)
                    {
                        renderer.sharedMaterials = mats;
                    }
                }
            }
            // Terrains are handled last so their tree prototypes can draw on the three material
            // cycles built above.
            FixTerrains(urpLit, treeCycle, autumnCycle, bgCycle);
        }

        private void FixTerrains(Shader urpLit, List<Material> treeCycle, List<Material> autumnCycle, List<Material> bgCycle)
        {
            foreach (Terrain terrain in MapObject.Value.GetComponentsInChildren<Terrain>(true))
            {
                Material template = terrain.materialTemplate;
                if (template != null)
                {
                    Shader shader = template.shader;
                    string shaderName = shader != null ? shader.name : "(null)";
                    // A template whose shader is broken, or isn't a URP Terrain shader, goes to
                    // URP Terrain/Lit, or to urpLit if that can't be found. A working URP Terrain
                    // shader is only re-resolved by name.
                    if (shader == null || shaderName == "Hidden/InternalErrorShader" || !shader.isSupported
                        || !shaderName.StartsWith("Universal Render Pipeline/Terrain", StringComparison.OrdinalIgnoreCase))
                    {
                        Shader terrainLit = Shader.Find("Universal Render Pipeline/Terrain/Lit");
                        if (terrainLit != null)
                        {
                            template.shaderKeywords = new string[0];
                            template.shader = terrainLit;
                        }
                        else if (urpLit != null)
                        {
                            template.shaderKeywords = new string[0];
                            template.shader = urpLit;
                        }
                    }
                    else
                    {
                        Shader found = Shader.Find(shaderName);
                        if (found != null && found.isSupported)
                        {
                            template.shaderKeywords = new string[0];
                            template.shader = found;
                        }
                    }
                    RemoveGloss(template);
                }

                TerrainData data = terrain.terrainData;
                if (data == null)
                {
                    continue;
                }

                if (data.terrainLayers != null)
                {
                    foreach (TerrainLayer layer in data.terrainLayers)
                    {
                        if (layer == null)
                        {
                            continue;
                        }
                        layer.smoothness = 0f;
                        layer.metallic = 0f;
                        layer.specular = Color.black;
                    }
                }

                // Each terrain starts its own round-robin counters. For example, three distant
                // prototypes with two bg materials get cycle entries 0, 1, 0, and a counter
                // advances only when its class supplies a replacement.
                if (data.treePrototypes != null)
                {
                    int bgIndex = 0;
                    int treeIndex = 0;
                    int autumnIndex = 0;
                    foreach (TreePrototype prototype in data.treePrototypes)
                    {
                        if (prototype == null || prototype.prefab == null)
                        {
                            continue;
                        }
                        string prefabName = prototype.prefab.name != null ? prototype.prefab.name.ToLower() : "";
                        // Distant names are tested before autumn names, so "bg_maple" uses the bg
                        // cycle. If the matching cycle is empty, the next class down in this chain
                        // is tried.
                        bool isDistant = prefabName.Contains("bg") || prefabName.Contains("billboard") || prefabName.Contains("distant") || prefabName.Contains("far");
                        bool isAutumn = prefabName.Contains("red") || prefabName.Contains("autumn") || prefabName.Contains("fall") || prefabName.Contains("maple");
                        Material replacement = null;
                        if (isDistant && bgCycle.Count > 0)
                        {
                            replacement = bgCycle[bgIndex++ % bgCycle.Count];
                        }
                        else if (isAutumn && autumnCycle.Count > 0)
                        {
                            replacement = autumnCycle[autumnIndex++ % autumnCycle.Count];
                        }
                        else if (treeCycle.Count > 0)
                        {
                            replacement = treeCycle[treeIndex++ % treeCycle.Count];
                        }

                        // These edits change the prototype prefab's shared renderers, so every
                        // instance painted on the terrain is affected.
                        foreach (Renderer renderer in prototype.prefab.GetComponentsInChildren<Renderer>(true))
                        {
                            Material[] mats = renderer.sharedMaterials;
                            bool changed = false;
                            for (int i = 0; i < mats.Length; i++)
                            {
                                Material mat = mats[i];
                                if (mat == null)
                                {
                                    if (replacement != null)
                                    {
                                        mats[i] = replacement;
                                        changed = true;
                                    }
                                    continue;
                                }
                                Texture tex = GetMainTex(mat);
                                Shader shader = mat.shader;
                                string shaderName = shader != null ? shader.name : "(null)";
                                bool broken = shader == null || shaderName == "Hidden/InternalErrorShader" || !shader.isSupported;
                                // Empty slots and texture-less slots take the cycle replacement
                                // when one exists. Broken shaders become urpLit with a cutout, and
                                // working ones are re-resolved by name.
                                if (tex == null && replacement != null)
                                {
                                    mats[i] = replacement;
                                    changed = true;
                                }
                                else if (broken && urpLit != null)
                                {
                                    mat.shaderKeywords = new string[0];
                                    mat.shader = urpLit;
                                    SetMainTex(mat, tex);
                                    EnableAlphaCutout(mat);
                                    changed = true;
                                }
                                else if (!broken)
                                {
                                    Shader found = Shader.Find(shaderName);
                                    if (found != null && found.isSupported)
                                    {
                                        mat.shader = found;
                                        changed = true;
                                    }
                                }
                            }
                            if (changed)
                            {
                                renderer.sharedMaterials = mats;
                            }
                        }
                    }
                }

                if (data.detailPrototypes != null)
                {
                    foreach (DetailPrototype detail in data.detailPrototypes)
                    {
                        if (detail == null || detail.prototype == null)
                        {
                            continue;
                        }
                        foreach (Renderer renderer in detail.prototype.GetComponentsInChildren<Renderer>(true))
                        {
                            Material[] mats = renderer.sharedMaterials;
                            bool changed = false;
                            for (int i = 0; i < mats.Length; i++)
                            {
                                Material mat = mats[i];
                                if (mat == null)
                                {
                                    continue;
                                }
                                Shader shader = mat.shader;
                                // Detail prototypes only have broken shaders replaced; textures
                                // and working shaders are left as they are.
                                if ((shader == null || shader.name == "Hidden/InternalErrorShader" || !shader.isSupported) && urpLit != null)
                                {
                                    Texture tex = GetMainTex(mat);
                                    mat.shaderKeywords = new string[0];
                                    mat.shader = urpLit;
                                    SetMainTex(mat, tex);
                                    EnableAlphaCutout(mat);
                                    changed = true;
                                }
                            }
                            if (changed)
                            {
                                renderer.sharedMaterials = mats;
                            }
                        }
                    }
                }
            }
        }

        private void FixBackgroundMaterial(Renderer r, Shader urpUnlit)
        {
            // The renderer is enabled unconditionally, even if an earlier step disabled it.
            r.enabled = true;
            Material mat = r.sharedMaterial;
            if (mat == null)
            {
                return;
            }
            Shader shader = mat.shader;
            bool broken = shader == null || shader.name == "Hidden/InternalErrorShader" || !shader.isSupported;
            Texture tex = GetMainTex(mat);
            // A broken shader with a texture is replaced by a new unlit, transparent,
            // double-sided, alpha-clipped material assigned through r.material. Otherwise the
            // found texture is copied into both main-texture properties.
            if (broken && tex != null && urpUnlit != null)
            {
                Material fixedMat = new Material(urpUnlit) { name = "Background_Fixed" };
                fixedMat.SetTexture("_BaseMap", tex);
                fixedMat.SetColor("_BaseColor", Color.white);
                fixedMat.SetFloat("_Surface", 1f);
                fixedMat.SetFloat("_Blend", 0f);
                fixedMat.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
                if (fixedMat.HasProperty("_Cull")) fixedMat.SetFloat("_Cull", 0f);
                if (fixedMat.HasProperty("_RenderFace")) fixedMat.SetFloat("_RenderFace", 0f);
                if (fixedMat.HasProperty("_AlphaClip")) fixedMat.SetFloat("_AlphaClip", 1f);
                if (fixedMat.HasProperty("_Cutoff")) fixedMat.SetFloat("_Cutoff", 0.5f);
                fixedMat.EnableKeyword("_ALPHATEST_ON");
                fixedMat.renderQueue = 3000;
                r.material = fixedMat;
                return;
            }
            if (tex != null)
            {
                SetMainTex(mat, tex);
            }
        }

        private void FixBackgroundPosition()
        {
            if (MapObject.Value == null)
            {
                return;
            }
            foreach (Transform child in MapObject.Value.GetComponentsInChildren<Transform>(true))
            {
                if (child.name == null || child.name.ToLower() != "background")
                {
                    continue;
                }
                Vector3 position = child.localPosition;
                // Pulls far-off backgrounds closer. A local z of −2000 becomes −1000, while −1200
                // is left unchanged.
                if (position.z < -1500f)
                {
                    position.z = -1000f;
                    child.localPosition = position;
                }
            }
        }

        private static Texture GetMainTex(Material m)
        {
            if (m == null)
            {
                return null;
            }
            // _BaseMap is preferred over _MainTex, and null is returned when neither holds a
            // texture.
            if (m.HasProperty("_BaseMap") && m.GetTexture("_BaseMap") != null)
            {
                return m.GetTexture("_BaseMap");
            }
            if (m.HasProperty("_MainTex") && m.GetTexture("_MainTex") != null)
            {
                return m.GetTexture("_MainTex");
            }
            return null;
        }

        private static void SetMainTex(Material m, Texture t)
        {
            // A null texture leaves the material unchanged, so callers can pass the result of
            // GetMainTex directly.
            if (m == null || t == null)
            {
                return;
            }
            if (m.HasProperty("_BaseMap"))
            {
                m.SetTexture("_BaseMap", t);
            }
            if (m.HasProperty("_MainTex"))
            {
                m.SetTexture("_MainTex", t);
            }
        }

        /// <summary>
        /// Turns on alpha clipping with a fixed cutoff of 0.5 wherever the shader supports it.
        /// </summary>
        private static void EnableAlphaCutout(Material m)
        {
            if (m == null)
            {
                return;
            }
            if (m.HasProperty("_AlphaClip"))
            {
                m.SetFloat("_AlphaClip", 1f);
            }
            if (m.HasProperty("_Cutoff"))
            {
                m.SetFloat("_Cutoff", 0.5f);
            }
            m.EnableKeyword("_ALPHATEST_ON");
        }

        private static void RemoveGloss(Material m)
        {
            KillGloss(m);
        }

        /// <summary>
        /// Makes the material transparent with alpha blending and zero alpha in queue 3000. The
        /// object is still drawn but shows nothing.
        /// </summary>
        private static void MakeTransparentInvisible(Material m)
        {
            if (m == null)
            {
                return;
            }
            if (m.HasProperty("_Surface"))
            {
                m.SetFloat("_Surface", 1f);
            }
            if (m.HasProperty("_Blend"))
            {
                m.SetFloat("_Blend", 0f);
            }
            if (m.HasProperty("_BaseColor"))
            {
                Color baseColor = m.GetColor("_BaseColor");
                baseColor.a = 0f;
                m.SetColor("_BaseColor", baseColor);
            }
            if (m.HasProperty("_Color"))
            {
                Color color = m.GetColor("_Color");
                color.a = 0f;
                m.SetColor("_Color", color);
            }
            m.renderQueue = 3000;
            m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
        }

        private static bool IsInvisibleIntent(Renderer r, string lowerName)
        {
            // Renderer names are matched exactly or, for "skybox", as a substring. Material names
            // match when they contain "invi" or equal "out of bounds", or when a transparent
            // material's base alpha is below 0.05.
            if (lowerName == "backdrop" || lowerName.Contains("skybox") || lowerName == "ob"
                || lowerName == "out of bounds" || lowerName == "boundary")
            {
                return true;
            }
            foreach (Material mat in r.sharedMaterials)
            {
                if (mat == null)
                {
                    continue;
                }
                string matName = mat.name != null ? mat.name.ToLower() : "";
                if (matName.Contains("invi") || matName == "out of bounds")
                {
                    return true;
                }
                if (mat.IsKeywordEnabled("_SURFACE_TYPE_TRANSPARENT") && mat.HasProperty("_BaseColor") && mat.GetColor("_BaseColor").a < 0.05f)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Any renderer whose name contains "rough" counts as rough. Otherwise only names starting
        /// with "layer:_" are considered, and a playable-surface or water keyword in the name
        /// excludes them; for example "layer:_green_a" is not rough.
        /// </summary>
        private static bool ClassifyRough(Renderer r, string lowerName)
        {
            if (lowerName.Contains("rough"))
            {
                return true;
            }
            if (!lowerName.StartsWith("layer:_"))
            {
                return false;
            }
            if (lowerName.Contains("fairway") || lowerName.Contains("green") || lowerName.Contains("bunker")
                || lowerName.Contains("water") || lowerName.Contains("pond") || lowerName.Contains("lake")
                || lowerName.Contains("river") || lowerName.Contains("hazard") || lowerName.Contains("ocean")
                || lowerName.Contains("oasis") || (lowerName.Contains("tee") && !lowerName.Contains("tree"))
                || lowerName.Contains("cart") || lowerName.Contains("path") || lowerName.Contains("hole"))
            {
                return false;
            }
            // A single water-like or transparent material on the renderer is enough to keep it
            // from being treated as rough.
            foreach (Material mat in r.sharedMaterials)
            {
                if (mat == null)
                {
                    continue;
                }
                string matName = mat.name != null ? mat.name.ToLower() : "";
                if (matName.Contains("water") || matName.Contains("pond") || matName.Contains("lake")
                    || matName.Contains("river") || matName.Contains("hazard") || matName.Contains("ocean"))
                {
                    return false;
                }
                Shader shader = mat.shader;
                if (shader != null && shader.name != null && shader.name.ToLower().Contains("water"))
                {
                    return false;
                }
                if (mat.IsKeywordEnabled("_SURFACE_TYPE_TRANSPARENT"))
                {
                    return false;
                }
            }
            return true;
        }

        private static void SwapBundleSpeedTreeShader(AssetBundle bundle)
        {
            if (bundle == null)
            {
                return;
            }
            // Local shaders are collected by name from three Resources prefabs and the two
            // Resources material folders, keeping the first supported one per name.
            Dictionary<string, Shader> shadersByName = new Dictionary<string, Shader>();
            Action<Material> collect = m =>
            {
                if (m != null && m.shader != null && m.shader.isSupported && !shadersByName.ContainsKey(m.shader.name))
                {
                    shadersByName[m.shader.name] = m.shader;
                }
            };

            foreach (string path in new string[] { "RangeBackdrop/White_Oak_Mobile", "RangeBackdrop/Red_Maple_Mobile", "RangeBackdrop/DouglasFir_Mobile2" })
            {
                GameObject prefab = Resources.Load<GameObject>(path);
                if (prefab == null)
                {
                    continue;
                }
                foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
                {
                    foreach (Material mat in renderer.sharedMaterials)
                    {
                        collect(mat);
                    }
                }
            }
            foreach (Material mat in Resources.LoadAll<Material>("TreeFallback"))
            {
                collect(mat);
            }
            foreach (Material mat in Resources.LoadAll<Material>("WinTreeVariants"))
            {
                collect(mat);
            }
            if (shadersByName.Count == 0)
            {
                return;
            }

            int swapped = 0;
            // Any bundle material whose shader has the same name as a collected one, but is a
            // different object, is pointed at the local shader with its render queue saved and
            // restored.
            foreach (Material mat in bundle.LoadAllAssets<Material>())
            {
                Shader local;
                if (mat == null || mat.shader == null || !shadersByName.TryGetValue(mat.shader.name, out local) || local == mat.shader)
                {
                    continue;
                }
                int renderQueue = mat.renderQueue;
                mat.shader = local;
                mat.renderQueue = renderQueue;
                swapped++;
            }
            LastSpeedTreeSwapCount = swapped;
        }

        private static void FixTreeLodGroups(GameObject map)
        {
            if (map == null)
            {
                return;
            }
            foreach (Terrain terrain in map.GetComponentsInChildren<Terrain>(true))
            {
                TerrainData data = terrain.terrainData;
                if (data == null)
                {
                    continue;
                }
                bool changed = false;
                foreach (TreePrototype prototype in data.treePrototypes)
                {
                    LODGroup lodGroup = prototype.prefab != null ? prototype.prefab.GetComponent<LODGroup>() : null;
                    if (lodGroup == null)
                    {
                        continue;
                    }
                    LOD[] lods = lodGroup.GetLODs();
                    // When LOD0 has no renderers but LOD1 does, LOD0 reuses LOD1's renderers.
                    // Groups smaller than 0.5 get their bounds recalculated.
                    if (lods.Length > 1 && lods[0].renderers.Length == 0 && lods[1].renderers.Length != 0)
                    {
                        lods[0].renderers = lods[1].renderers;
                        lodGroup.SetLODs(lods);
                        changed = true;
                    }
                    if (lodGroup.size < 0.5f)
                    {
                        lodGroup.RecalculateBounds();
                        changed = true;
                    }
                }
                // The terrain is refreshed only when one of its prototypes changed, so it picks up
                // the edited prefabs.
                if (changed)
                {
                    data.RefreshPrototypes();
                }
            }
        }
    }
}
