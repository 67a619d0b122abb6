/*
 * Plays a list of clip segments inside a rounded, masked screen, rendering a VideoPlayer into a
 * RenderTexture shown by a RawImage. Each clip resolves to a remote relative path, and its file is
 * downloaded once into a temporary cache through a static request table that every instance
 * shares. Update polls until the cached file exists, then StartClip points the player at it and
 * prepares it. prepareCompleted seeks to the clip start, and Update confirms the seek, animates
 * the optional UV zoom and advances at the clip's End. A generation counter lets Advance notice
 * when a Finished handler has called Play or Stop, so it does not override that call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using UnityEngine.Video;

namespace TalvaTo.Coaching
{
    // 영상 화면 한 장. 안에서 클립마다 seek하고 화면 UV를 밀어 넣어 크롭한다.
    public sealed class CoachVideo : MonoBehaviour
    {
        private const string DefaultDir = @"C:\Users\user\Videos\Coaching Video";
        public const string PrefDir = "CoachLessonVideoDir";
        public const string PrincipleFolder = "원리";

        public const string PrefRemote = "CoachLessonVideoRemote";

        public const string RemoteBucket = "YOUR_BUCKET.appspot.com";

        /// 버킷에서의 루트.
        public const string RemoteRoot = "Lesson/v1/";
        private const string RemoteToken = "YOUR_STORAGE_TOKEN";
        /// <summary>
        /// {0} takes the escaped RemoteRoot plus relative path and {1} takes RemoteToken;
        /// StartDownload fills both.
        /// </summary>
        private const string RemoteUrlFormat = "https://firebasestorage.googleapis.com/v0/b/YOUR_BUCKET.appspot.com/o/{0}?alt=media&token={1}";

        /// <summary>
        /// Maps a clip's File key to its name under common/ on the remote. A key missing here makes
        /// RemoteRel return null, and that clip shows the no-video notice instead of downloading.
        /// </summary>
        private static readonly Dictionary<string, string> RemoteNames = new Dictionary<string, string>
        {
            { "3원운동_원리.mp4",     "principle_3circles.mp4" },
            { "그립_기본_원본.mp4",   "grip_basic_clean.mp4" },
            { "손목중심_원운동.mp4",  "wrist_circle_3d.mp4" },
        };

        // seek가 한 번에 안 닿을 때가 있다. 1.5초에 못 닿으면 한 번 더 건다.
        private const float SeekTimeout = 1.5f;

        // 줌·UV. 클립 시작에서 ZoomDelay 뒤부터 ZoomDur에 걸쳐 간다.
        private const float ZoomDelay = 0.4f;
        /// <summary>
        /// Zoom begins 0.4 s after the clip's Start and settles 1.4 s after it.
        /// </summary>
        private const float ZoomDur = 1f;
        /// <summary>
        /// Identity UV rect; it shows the whole frame with no crop.
        /// </summary>
        private static readonly Rect Full = new Rect(0f, 0f, 1f, 1f);

        private VideoPlayer player;
        private RenderTexture target;
        private RawImage screen;
        private Text notice;
        private Image labelBg;
        private Text label;

        private VideoClip[] clips;
        private int index;
        private bool wantPlay;               // Play가 불렀는지. OnEnable이 여기로 돌아온다
        /// <summary>
        /// seeking, seekSince, seekTarget and timeBeforeSeek describe the seek that Update is still
        /// verifying.
        /// </summary>
        private bool seeking;
        private float seekSince;
        private double seekTarget;
        private double timeBeforeSeek;
        /// <summary>
        /// Start position held across Prepare and consumed by the prepareCompleted handler.
        /// </summary>
        private double pendingStart;
        private string waitingRel;              // 받는 중인 상대 경로(없으면 null)
        private float retryAt;                  // 실패하면 멈추지 않고 주기적으로 다시 받는다

        private bool finishedOnce;   // 첫 바퀴 뒤 건너뛰기 문턱
        private int generation;      // Play/Stop마다 올라감. 콜백은 세대가 다르면 버림
        /// <summary>
        /// Raised once per Play call, the first time playback runs past the last clip; handlers may
        /// call Play or Stop.
        /// </summary>
        public event Action Finished;

        // 재생 위치. -1은 "지금은 못 잰다".
        public double PlayTime
        {
            // Also -1 before the first Play, while the player does not exist yet.
            get { return player != null && player.isPrepared ? player.time : -1d; }
        }


        // 화면(Area)만 넘기면 끝. 스크립트는 그 오브젝트 자신에 붙이고, 이미 있으면 새로 붙이지 않는다.
        // emptyNotice: 클립이 없을 때 띄울 문구.
        public static CoachVideo Attach(RectTransform area, VideoClip[] clips, string emptyNotice = null)
        {
            var v = area.GetComponent<CoachVideo>();
            // Reuses an existing component, so calling Attach again on the same area only restarts
            // playback with the new list.
            if (v == null) v = area.gameObject.AddComponent<CoachVideo>();
            v.Play(clips, emptyNotice);
            return v;
        }

        /// <summary>
        /// Runs once, lazily from the first Play; after it, player, screen, notice, label and
        /// target are all non-null.
        /// </summary>
        private void Build()
        {
            // 모서리를 실제로 깎으려면 마스크가 필요하다.
            var frame = gameObject.GetComponent<Image>();
            if (frame == null)
            {
                frame = gameObject.AddComponent<Image>();
                frame.color = Color.black;
            }
            CoachUi.Round(frame, 16f);
            // showMaskGraphic stays on so the black frame shows behind the video and around
            // letterboxing.
            if (gameObject.GetComponent<Mask>() == null) gameObject.AddComponent<Mask>().showMaskGraphic = true;

            screen = CoachUi.Stretch(transform, "Screen").gameObject.AddComponent<RawImage>();
            // Fixed 1920x1080 with no depth buffer, whatever the area's size; the RawImage scales
            // it to fit.
            target = new RenderTexture(1920, 1080, 0);

            screen.texture = target;
            // 화면을 누르면 일시정지/재생을 토글한다.
            var tap = screen.gameObject.AddComponent<Button>();
            tap.transition = Selectable.Transition.None;
            // With no visual transition, a tap only calls Toggle.
            tap.onClick.AddListener(Toggle);

            var rect = (RectTransform)transform;
            // Uses the area's size at build time; the notice is not repositioned if the area is
            // resized later.
            notice = CoachUi.Label(transform, "Notice", 24f, rect.rect.height * 0.5f - 30f,
                                   rect.rect.width - 48f, 60f, 26, CoachUi.Caption, FontStyle.Normal, TextAnchor.MiddleCenter);

            labelBg = CoachUi.Pill(transform, "ClipLabel", 16f, 16f, 200f, 40f, CoachUi.Primary);
            labelBg.raycastTarget = false;
            label = CoachUi.Label(labelBg.transform, "Text", 0f, 0f, 200f, 40f, 22, CoachUi.OnPrimary, FontStyle.Bold, TextAnchor.MiddleCenter);
            // Stays hidden until ShowClipLook gets a clip with a label.
            labelBg.gameObject.SetActive(false);

            player = gameObject.AddComponent<VideoPlayer>();
            player.playOnAwake = false;
            player.isLooping = false;
            // Plays cached files by path rather than by asset, with audio output disabled.
            player.source = VideoSource.Url;
            player.renderMode = VideoRenderMode.RenderTexture;
            player.targetTexture = target;
            player.audioOutputMode = VideoAudioOutputMode.None;

            // The seek goes in before playback starts, and Update then checks that it actually
            // landed.
            player.prepareCompleted += p => { StartSeek(pendingStart); p.Play(); };
            // Fires when the file runs out before the clip's End, so the next clip still starts.
            player.loopPointReached += p => Advance();
            player.errorReceived += (p, msg) =>
            {
                if (notice != null) notice.text = CoachTexts.Ui("video_none");
                // 받다 중단된 파일이 캐시에 남아 있으면 '있다'로 보이기만 하고 재생이 안 된다.
                // 열지 못했을 때는 그 파일을 지워, 다음에 새로 받을 기회를 준다.
                DropBrokenCache(p.url);
            };
        }

        public void Play(VideoClip[] list, string emptyNotice = null)
        {
            if (player == null) Build();
            // generation++ invalidates any Finished continuation still running inside Advance.
            player.Stop();
            generation++;
            clips = list;
            index = 0;
            finishedOnce = false;
            ClearScreen();
            ShowClipLook(default(VideoClip));
            // The url is cleared so Toggle ignores taps, and wantPlay false keeps Update idle.
            if (clips == null || clips.Length == 0)
            {
                wantPlay = false;
                player.url = string.Empty;
                notice.text = emptyNotice ?? CoachTexts.Ui("video_no_clip");
                return;
            }
            wantPlay = true;
            waitingRel = null;
            // 캐시에 없는 클립은 미리 받아 둔다.
            foreach (var c in clips)
                if (string.IsNullOrEmpty(ClipPath(c))) StartDownload(RemoteRel(c));
            // While the component is inactive, OnEnable starts the clip later, since index is 0
            // and wantPlay is set.
            if (isActiveAndEnabled) StartClip(0);
        }

        public void Stop()
        {
            // clips and index are kept, but wantPlay false stops OnEnable and Update from
            // resuming.
            wantPlay = false;
            generation++;
            if (player != null) player.Stop();
            ShowClipLook(default(VideoClip));
        }

        /// <summary>
        /// There are three cases. An uncached file waits for its download. A different or
        /// unprepared file is prepared, with the seek deferred to prepareCompleted. The same
        /// prepared file is seeked in place.
        /// </summary>
        private void StartClip(int i)
        {
            index = i;
            var c = clips[i];
            string path = ClipPath(c);
            if (string.IsNullOrEmpty(path))
            {
                // 아직 캐시에 없다. 받는 동안 진행률을 띄운다.
                player.Stop();
                player.url = string.Empty;
                ClearScreen();
                ShowClipLook(default(VideoClip));
                waitingRel = RemoteRel(c);
                // There is no remote name for this clip; Update keeps polling for nothing, so the
                // notice stays.
                if (waitingRel == null)
                {
                    notice.text = CoachTexts.Ui("video_none");
                    return;
                }
                notice.text = string.Format(CoachTexts.Ui("video_loading"), 0);
                StartDownload(waitingRel);
                // Update restarts the download only after this time, and only if no request for it
                // is in flight.
                retryAt = Time.unscaledTime + RetryAfter;
                return;
            }
            waitingRel = null;
            notice.text = string.Empty;
            ShowClipLook(c);
            // Several clips can share one file with different Start and End values; an already
            // prepared file is reused without preparing it again.
            if (player.url != path || !player.isPrepared)
            {
                // The screen is cleared only when the file changes, so a jump within the same file
                // does not flash black.
                if (player.url != path) ClearScreen();
                player.url = path;
                pendingStart = c.Start;
                player.Prepare();
                return;
            }
            StartSeek(c.Start);
            if (!player.isPlaying) player.Play();
        }

        private void StartSeek(double t)
        {
            seeking = true;
            seekSince = Time.unscaledTime;
            seekTarget = t;
            timeBeforeSeek = player.time;
            player.time = t;
        }

        // 다음 클립. 끝까지 가면 처음 한 번만 Finished를 알리고, 첫 바퀴 전용 클립은 건너뛰어 다시 돈다.
        private void Advance()
        {
            if (clips == null || clips.Length == 0) return;
            int next = index + 1;
            if (next >= clips.Length)
            {
                if (!finishedOnce)
                {
                    finishedOnce = true;
                    // If a handler calls Play or Stop, generation changes and Advance returns
                    // without starting a clip over that call.
                    int gen = generation;
                    Finished?.Invoke();
                    if (gen != generation || !wantPlay) return;
                }
                next = 0;
                while (next < clips.Length - 1 && clips[next].FirstPassOnly) next++;
            }
            StartClip(next);
        }


        private void Update()
        {
            // The checks run in a fixed order: download wait, preparation, seek verification,
            // zoom, then end of clip. The early returns keep End from being tested against a stale
            // pre-seek time.
            if (player == null || clips == null || clips.Length == 0 || !wantPlay) return;

            if (waitingRel != null)
            {
                // 원격: 받는 중이거나 대기 중. 파일이 생기면 바로 그 클립을 튼다.
                if (File.Exists(CachePath(waitingRel)))
                {
                    StartClip(index);
                    return;
                }
                UnityWebRequest dl;
                if (downloads.TryGetValue(waitingRel, out dl))
                    notice.text = string.Format(CoachTexts.Ui("video_loading"), Mathf.RoundToInt(Mathf.Clamp01(dl.downloadProgress) * 100f));
                else
                {
                    notice.text = CoachTexts.Ui("video_none");
                    // With no request in flight, meaning the last one failed or finished without a
                    // file, a new one starts at most every RetryAfter seconds.
                    if (Time.unscaledTime >= retryAt)
                    {
                        StartDownload(waitingRel);
                        retryAt = Time.unscaledTime + RetryAfter;
                    }
                }
                return;
            }
            if (!player.isPrepared) return;

            if (seeking)
            {
                // 목표에 닿았거나 재생 위치가 움직였으면 끝.
                double now = player.time;
                // The seek counts as done if playback is within 1 s of the target, or has moved
                // over 0.05 s from its pre-seek spot while staying before End. For example, a
                // target of 12 from a position of 40 is accepted at 11.6.
                if (Math.Abs(now - seekTarget) < 1.0 || (Math.Abs(now - timeBeforeSeek) > 0.05 && now < clips[index].End))
                {
                    seeking = false;
                    return;
                }
                // 제자리면 한 번 더 건다.
                if (Time.unscaledTime - seekSince > SeekTimeout) StartSeek(seekTarget);
                return;
            }

            if (clips[index].Zoom.width > 0f)
            {
                var c = clips[index];
                // For example, 0.9 s after Start gives (0.9 - 0.4) / 1 = 0.5, and SmoothStep keeps
                // 0.5, so the UV sits halfway between Full and Zoom.
                float t = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(((float)(player.time - c.Start) - ZoomDelay) / ZoomDur));
                screen.uvRect = new Rect(Mathf.Lerp(0f, c.Zoom.x, t), Mathf.Lerp(0f, c.Zoom.y, t),
                                         Mathf.Lerp(1f, c.Zoom.width, t), Mathf.Lerp(1f, c.Zoom.height, t));
            }

            // While paused, the clip never advances.
            if (!player.isPlaying) return;

            // A clip ends either here, by time, or through loopPointReached when the file itself
            // ends.
            if (player.time >= clips[index].End) Advance();
        }


        // 클립 라벨 필은 글자 폭에 맞춘다. 줌은 원래대로 되돌린다.
        private void ShowClipLook(VideoClip c)
        {
            if (screen != null) screen.uvRect = Full;
            if (labelBg == null) return;

            bool on = !string.IsNullOrEmpty(c.Label);
            labelBg.gameObject.SetActive(on);
            if (!on) return;

            label.text = CoachTexts.Ui(c.Label);
            float w = Mathf.Ceil(label.preferredWidth) + 36f;
            labelBg.rectTransform.sizeDelta = new Vector2(w, labelBg.rectTransform.sizeDelta.y);
            label.rectTransform.sizeDelta = new Vector2(w, label.rectTransform.sizeDelta.y);
        }

        private void OnEnable()
        {
            // OnDisable stopped the player, so the current clip restarts from its Start.
            if (wantPlay && player != null && clips != null && clips.Length != 0) StartClip(index);
        }

        // 이전 클립의 영상이 화면에 남지 않게 검은 화면에서 시작한다.
        private void ClearScreen()
        {
            if (target == null) return;
            // The previously active RenderTexture is restored so other rendering is not
            // redirected.
            var prev = RenderTexture.active;
            RenderTexture.active = target;
            GL.Clear(true, true, Color.black);
            RenderTexture.active = prev;
        }

        private void Toggle()
        {
            // With no url loaded, for example an empty list or a clip still waiting, taps do
            // nothing.
            if (player == null || string.IsNullOrEmpty(player.url)) return;
            if (player.isPlaying) player.Pause(); else player.Play();
        }


        private void OnDisable()
        {
            if (player != null) player.Stop();
            // Frees the texture's GPU memory while the component is disabled.
            if (target != null) target.Release();
        }

        private void OnDestroy()
        {
            if (target != null) { target.Release(); Destroy(target); }
        }

        // 캐시에 받아 둔 파일이 있으면 그 경로, 없으면 null.
        private static string ClipPath(VideoClip c)
        {
            string rel = RemoteRel(c);
            if (rel == null) return null;        // 원격 이름인데 매핑이 없음
            string p = CachePath(rel);
            return File.Exists(p) ? p : null;
        }
        private static string LocalPath(VideoClip c)
        {
            return null;
        }

        // ===== 원격 =====
        //  common/<파일> = File 키를 매핑한 이름.
        //  <ko|en>/NN.mp4 = Video 번호(1~10).
        private static string RemoteRel(VideoClip c)
        {
            if (!string.IsNullOrEmpty(c.File))
                return RemoteNames.TryGetValue(c.File, out var nm) ? "common/" + nm : null;
            if (c.Video < 1 || c.Video > 10) return null;
            return (CoachTexts.Lang == 0 ? "en/" : "ko/") + c.Video.ToString("00") + ".mp4";
        }

        private const string CacheVersion = "v1";
        /// <summary>
        /// CacheVersion is part of the folder name, so changing it makes every file download again
        /// into a fresh folder.
        /// </summary>
        private static string CacheDir => Path.Combine(Application.temporaryCachePath, "coachvideo_" + CacheVersion);
        /// <summary>
        /// Flattens the path to one file name, so en/03.mp4 becomes en_03.mp4.
        /// </summary>
        private static string CachePath(string rel) { return Path.Combine(CacheDir, rel.Replace('/', '_')); }

        private const float RetryAfter = 8f;      // 네트워크 실패 뒤 재시도 간격
        private const int DownloadTimeoutSec = 300;
        /// <summary>
        /// Static and keyed by relative path, so every instance shares one in-flight request per
        /// file.
        /// </summary>
        private static readonly Dictionary<string, UnityWebRequest> downloads = new Dictionary<string, UnityWebRequest>();

        // rel이 캐시에 없고 아직 받는 중이 아니면 한 번 건다. .part로 받아 두고 성공했을 때만 제 이름으로 옮긴다.
        private static void StartDownload(string rel)
        {
            if (string.IsNullOrEmpty(rel) || downloads.ContainsKey(rel)) return;
            string final = CachePath(rel);
            if (File.Exists(final)) return;
            UnityWebRequest req = null;
            try
            {
                Directory.CreateDirectory(CacheDir);
                string part = final + ".part";
                // Uri.EscapeDataString also turns '/' into %2F, so the whole path goes into the
                // URL as a single object name.
                var url = string.Format(RemoteUrlFormat, Uri.EscapeDataString(RemoteRoot + rel), RemoteToken);
                req = new UnityWebRequest(url, UnityWebRequest.kHttpVerbGET);
                req.downloadHandler = new DownloadHandlerFile(part) { removeFileOnAbort = true };
                req.timeout = DownloadTimeoutSec;
                downloads[rel] = req;
                var rq = req;
                rq.SendWebRequest().completed += _ =>
                {
                    // The entry is removed first, so Update sees no request and can schedule a
                    // retry if no file appears.
                    downloads.Remove(rel);
                    bool ok = rq.result == UnityWebRequest.Result.Success;
                    rq.Dispose();
                    try
                    {
                        if (ok)
                        {
                            // A successful download replaces any existing final file; failures are
                            // swallowed, and a missing file just leads to another download later.
                            if (File.Exists(final)) File.Delete(final);
                            File.Move(part, final);
                        }
                        else if (File.Exists(part)) File.Delete(part);
                    }
                    catch (Exception) { }
                };
            }
            catch (Exception) { downloads.Remove(rel); if (req != null) req.Dispose(); }
        }

        // 캐시 폴더 안의 깨진 파일만 지운다.
        private static void DropBrokenCache(string url)
        {
            try
            {
                // The player's url is the cache path itself, so the prefix test limits deletion to
                // files inside the cache folder.
                if (!string.IsNullOrEmpty(url) && url.StartsWith(CacheDir) && File.Exists(url)) File.Delete(url);
            }
            catch (Exception) { }
        }
    }
}
