using UnityEngine;
using UnityEngine.UI;
using System.IO;
using System.Collections.Generic;
using System.Globalization;

namespace TalvaTo.HighSpeedCapture
{
    public class KeypointDisplay : MonoBehaviour
    {
        private const string Tag="[HSC-KP-UI] ";
        private static readonly string[] PointFiles = { "1_address", "2_top", "3_downswing",
            "4_impact", "5_follow", "6_finish" };
        private static readonly string[] PointKeys = { "address", "top", "down",
            "impact", "follow", "finish" };

        [Tooltip("표시할 스윙 폴더 Swing{stamp}. 비우면 keypoints/ 가진 가장 최근(폴더명 stamp 기준) 스윙 자동.")]
        public string swing = "";
        [Header("표시 대상 (비우면 자식 'CamImage' 자동 탐색)")]
        [Tooltip("키포인트를 표시할 Image. 비우면 이 오브젝트의 자식 'CamImage'(Image)를 자동 탐색.")]
        public Image displayImage;
        [Header("버튼 (비우면 자식에서 이름으로 자동 탐색 + Button 자동 부착)")]
        public Button[] buttons;
        [Header("동작")]
        public bool autoShowAddressOnEnable=true;
        [Tooltip("선택된 버튼 하이라이트 색(버튼 배경 Image에 적용).")]
        public Color selectedTint = new Color(1f, 0.92f, 0.45f, 1f);

        [Header("워닝 설명 (PPTX 슬라이드4: 물음표 누르면 간단한 설명)")]
        public Text reasonText;
        [Tooltip("설명 패널 제목(상태에 따라 색·문구가 바뀐다). 비워두면 ReasonPanel/ReasonTitle 을 자동으로 찾는다.")]
        public Text reasonTitle;
        public GameObject reasonPanel;
        [Header("검산 게이트 (PPTX 슬라이드4: 검산 완료 시 플레이 녹색 활성화)")]
        public Color playIdleColor    = Color.white;
        [Tooltip("분석은 끝났지만 검산이 재확인 필요일 때 색(노랑). 재생은 가능하다.")]
        public Color playWarnColor    = new Color(1f, 0.85f, 0f, 1f);
        public Color playReadyColor   = new Color(0.16f, 0.72f, 0.32f, 1f);
        public bool  playInteractableBeforeVerify = true;
        [Header("인체 프레이밍 경고선 (패널 바깥선)")]
        [Tooltip("카메라에 사람이 제대로 안 잡히면 키프레임 패널 오른쪽에 세로 빨간선을 띄운다. " +
                 "스윙 분석 결과가 아니라 라이브 본추출 기준이라 스윙 전에도 바로 뜬다.")]
        public bool framingAlertLine = true;
        public Color framingAlertColor = new Color(1f, 0.2f, 0.15f, 1f);
        public float framingAlertWidth = 6f;
        private readonly List<Image> _framingSegs = new List<Image>();

        // 카메라 화면 세션 번호. 세션이 바뀔 때마다 옛 판정을 비우고 meta 를 다시 확인하게 한다.
        private int _framingEpoch = -1;

        bool _analyzedFramingBad;   // 분석 meta 가 인체 프레이밍 문제를 보고했는가
        bool _bodyGateFailed;
        bool _verified;
        bool _gateOn;
        bool _docV2;
        bool _staleMeta;
        bool _wireWarned;
        bool _prevStale;
        float _nextPoll;

        private void SyncFramingEpoch()
        {
            int e = OpenCVForUnity.UnityUtils.Helper.SgCamBodyFraming.Epoch;
            if (e == _framingEpoch) return;
            _framingEpoch = e;
            _analyzedFramingBad = false;
            _bodyGateFailed = false;
            _staleMeta = true;
            _kpCacheAt = -99f;
        }
        string _bodyCovPct = "";
        [Header("StatusDot 색 (탭 원 = 키프레임 클럽 검출 품질)")]
        [Tooltip("정상 검출 = 흰색.")]
        public Color dotOkColor   = Color.white;
        [Tooltip("클럽 미검출/안보임(합성·저신뢰·미촬영) = 노란색 경고.")]
        public Color dotWarnColor = new Color(1f, 0.85f, 0f, 1f);
        public Color dotWrongColor= new Color(1f, 0.25f, 0.2f, 1f);
        [Tooltip("이번 스윙을 아직 분석 중일 때 색(회색). '경고 없음'(흰색)과 구분하기 위한 것.")]
        public Color dotPendingColor = new Color(0.55f, 0.58f, 0.62f, 1f);
        readonly Dictionary<Image,float> _plateAlpha=new Dictionary<Image,float>();
        readonly HashSet<string> _red=new HashSet<string>();
        public Color dotVerdictOkColor=new Color(0.25f,0.55f,1f,1f); // 파랑=재계산 일치
        readonly HashSet<string> _fail=new HashSet<string>();
        readonly Dictionary<string,Image[]> _verdictFrames=new Dictionary<string,Image[]>();
        string _verifyDetail = ""; // meta verify.detail (검산 실패 사유 한 줄)
        readonly Dictionary<string,string> _reason = new Dictionary<string,string>();


        readonly List<Btn> _wired = new List<Btn>();
        readonly Dictionary<Button,Color> _normalColors = new Dictionary<Button,Color>();
        Image _img; RawImage _raw; Texture2D _tex; Sprite _sprite; Sprite _graySprite;
        string _current = "";

        [Header("PAD 대응 — 화면이 세로로 길면 비디오 창을 키운다 (2026-08-26, 사장님 지시)")]
        [Tooltip("1 = 안 키움. 화면비가 캔버스 기준(16:9)보다 세로로 길수록 이 값까지 커진다. " +
                 "1.35 면 4:3 태블릿에서 16:9 와 같은 크기로 보인다.")]
        [Range(1f, 2f)]
        public float padUpscaleMax = 1.35f;
        RectTransform _camPanel;     // 키프레임이 놓인 패널. 비율 유지 확대
        float _lastPadK = -1f;
        int _lastScrW = -1, _lastScrH = -1;

        static System.DateTime _sessionStartUtc = System.DateTime.MinValue;

        struct Btn
        {
            public Button btn;
            public Image img;
            public string point;
            public Image dot;
        }

        void ApplyPadScale()
        {
            if (Screen.width == _lastScrW && Screen.height == _lastScrH && _lastPadK > 0f) return;
            _lastScrW = Screen.width; _lastScrH = Screen.height;
            if (_camPanel == null)
            {
                // CamPanel = 이 오브젝트 또는 조상 중 이름이 "CamPanel" 인 것.
                Transform t = transform;
                while (t != null && t.name != "CamPanel") t = t.parent;
                _camPanel = t as RectTransform;
                if (_camPanel == null) { _lastPadK = 1f; return; }
            }
            float refAspect = 16f / 9f;
            var cs = GetComponentInParent<CanvasScaler>();
            if (cs != null && cs.referenceResolution.y > 0f)
                refAspect = cs.referenceResolution.x / cs.referenceResolution.y;
            float scrAspect = (float)Screen.width / Mathf.Max(1, Screen.height);
            // 화면이 기준보다 세로로 길면(scrAspect < refAspect) 그만큼 확대. 가로로 길면 1(안 줄임).
            float k = Mathf.Clamp(refAspect / Mathf.Max(0.01f, scrAspect), 1f, Mathf.Max(1f, padUpscaleMax));
            if (Mathf.Approximately(k, _lastPadK)) return;
            _lastPadK = k;
            _camPanel.localScale = new Vector3(k, k, 1f);
        }


        // 카메라 화면이 새로 켜질 때 이전 세션의 프레이밍 판정과 캐시를 비운다.
        public void ResetForCameraOpen()
        {
            _analyzedFramingBad = false;
            _bodyGateFailed = false;            // 새 카메라 세션 — 하단 설명란 경고도 처음부터
            OpenCVForUnity.UnityUtils.Helper.SgCamBodyFraming.SetReadyGateResult(true); // 새 세션 = 게이트 통과/측정 없음
            _kpCacheAt = -99f;                  // 새 캡처 세션 — 옛 resolve 캐시를 버린다
            try { ApplyFramingLine(); } catch { } // 이전 세션 잔상 방지 즉시 반영 (실패해도 다음 폴링이 복구)
        }


        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void StampSessionStart() => _sessionStartUtc = System.DateTime.UtcNow;

        public void ShowAddress()   { Show("1_address"); }
        public void ShowTop()       { Show("2_top"); }
        public void ShowDownswing() { Show("3_downswing"); }
        public void ShowImpact()    { Show("4_impact"); }
        public void ShowFollow()    { Show("5_follow"); }
        public void ShowFinish()    { Show("6_finish"); }

        public void SetSwing(string swingFolderName)
        {
            swing = swingFolderName;
            _kpCacheAt = -99f;
            ApplyDotWarnings();
        }

        // 펼쳐진 키프레임을 숨기고 선택 표시를 지운다.
        public void HideStill()
        {
            if (_img==null && _raw==null) ResolveTarget();
            if (_img!=null && _img.gameObject.activeSelf) _img.gameObject.SetActive(false);
            if (_raw!=null && _raw.gameObject.activeSelf) _raw.gameObject.SetActive(false);
            Highlight("");
            _current = "";
        }

        void OnEnable()
        {
            ResetForCameraOpen();
            ApplyPadScale();
            Rewire();
            HideStill();                        // 선택/접힘 즉시 초기화
        }

        /// <summary>결과 대기 도장(PendingResultStamp)이 마지막 도장과 같으면 비운다.</summary>
        void OnDisable()
        {
            if (_staleMeta) return;
            string stamp = HighSpeedCaptureController.LastStamp;
            if (!string.IsNullOrEmpty(stamp) &&
                string.Equals(HighSpeedCaptureController.PendingResultStamp, stamp,
                              System.StringComparison.Ordinal))
                HighSpeedCaptureController.PendingResultStamp = "";
        }

        /// 표시 대상·버튼·설명 UI 를 다시 찾아 연결하고 상태 표시를 갱신한다.
        public void Rewire()
        {
            ApplyFramingLine();
            ResolveReasonUI();
            ResolveTarget();
            WireButtons();
            WireHideOnReplay();
            ApplyDotWarnings();   // 열림/시점 추가 변경 시 StatusDot 경고 즉시 반영
        }

        // 재생(PlayButton) 탭 시 펼쳐진 키프레임을 숨긴다.
        void WireHideOnReplay()
        {
            Transform t = FindChildByName(transform,"PlayButton");
            if (t==null) return;
            var b = t.GetComponent<Button>(); if (b==null) return;
            b.onClick.RemoveListener(HideStill);
            b.onClick.AddListener(HideStill);
        }

        // 비워져 있으면 ReasonPanel 과 그 아래 "ReasonTitle"/"ReasonText" Text를 자동 탐색.
        void ResolveReasonUI()
        {
            // ReasonPanel: 지정 우선, 없으면 자기 자신/부모 아래에서 이름으로 찾는다
            if (reasonPanel==null){
                Transform p = FindChildByName(transform,"ReasonPanel");     // 자기 자신 아래
                if (p==null && transform.parent!=null)
                    p=FindChildByName(transform.parent,"ReasonPanel");     // 형제(부모 아래)
                if (p!=null) reasonPanel = p.gameObject;
            }
            if (reasonPanel==null){
#if UNITY_EDITOR
                Debug.LogWarning(Tag+"ReasonPanel 자동 탐색 실패(Inspector 할당 필요)");
#endif
                return;
            }
            // ReasonTitle(제목 Text)
            if (reasonTitle==null){
                Transform t = FindChildByName(reasonPanel.transform,"ReasonTitle");
                if (t!=null) reasonTitle=t.GetComponent<Text>();
            }
            // 설명 Text
            if (reasonText==null){
                Transform t = FindChildByName(reasonPanel.transform,"ReasonText");
                if (t!=null) reasonText=t.GetComponent<Text>();
                else reasonText=reasonPanel.GetComponentInChildren<Text>(true);
            }
        }




        // 대상 Image/RawImage 자동 탐색(지정 없으면). 이름 "CamImage"를 우선.
        void ResolveTarget()
        {
            if (displayImage!=null){ _img=displayImage; return; }
            if (_img!=null||_raw!=null) return;
            Transform cam = FindChildByName(transform,"CamImage");
            if (cam!=null){
                _img = cam.GetComponent<Image>();
                _raw = cam.GetComponent<RawImage>();
            }
#if UNITY_EDITOR
            if (_img==null && _raw==null)
                Debug.LogWarning(Tag+"CamImage 자동 탐색 실패(Inspector로 displayImage 할당 필요)");
#endif
        }


        static Transform FindChildByName(Transform root,string name)
        {
            for (int i=0;i<root.childCount;i++)
                if (root.GetChild(i).name==name) return root.GetChild(i);
            // 전체 하위에서(레이아웃이 다른 경우 대비)
            foreach (var t in root.GetComponentsInChildren<Transform>(true))
                if (t!=root && t.name==name) return t;
            return null;
        }


        // 버튼 와이어링: 지정 배열이 비워져 있으면 자식 전체에서 키워드(address/top/down/impact/follow/finish)로 매핑.
        // Button 컴포넌트가 없으면 자동 부착. onClick에서 ShowWithReason() 직접 호출(PlayMaker 불필요).
        void WireButtons()
        {
            _wired.Clear();
            var candidates = new List<Transform>();
            if (buttons!=null && buttons.Length>0)
            {
                foreach (var b in buttons) if (b!=null) candidates.Add(b.transform);
            }
            else
            {
                for (int i=0;i<transform.childCount;i++) candidates.Add(transform.GetChild(i));
            }

            for (int pi=0; pi<PointKeys.Length; pi++)
            {
                string key = PointKeys[pi];
                Transform match = FindByKeyword(candidates, key);
                if (match==null) continue;
                Button b = match.GetComponent<Button>();
                if (b==null) b = match.gameObject.AddComponent<Button>();
                // Button.targetGraphic이 없으면 onClick이 발화하지 않는다 → 배경 Image에 고정
                Image bg = match.GetComponent<Image>();
                if (bg!=null && b.targetGraphic==null) b.targetGraphic=bg;
                // Button 기본 transition이 선택 표시 배경색을 덮어쓰지 않도록 끈다. 배경 Image 색으로 직접 하이라이트.
                b.transition = Selectable.Transition.None;
                string file = PointFiles[pi];
                b.onClick.RemoveAllListeners();
                b.onClick.AddListener(()=>ShowWithReason(file));
                if (bg!=null && !_normalColors.ContainsKey(b)) _normalColors[b]=bg.color;

                Transform statusDot = FindChildByName(match, "StatusDot");
                Image dot = statusDot!=null ? statusDot.GetComponent<Image>() : null;
                if (dot!=null) dot.raycastTarget=false; // 루트 버튼까지 레이캐스트가 통과하도록 항상

                _wired.Add(new Btn{btn=b,img=bg,point=file,dot=dot});
            }
        }

        // 이름(소문자)에 키워드가 포함되고 'text' 가 들어가지 않은 후보를 찾는다.
        static Transform FindByKeyword(List<Transform> candidates, string keyword)
        {
            foreach (var t in candidates){
                string n = t.name.ToLowerInvariant();
                if (n=="camimage") continue;
                if (n.Contains(keyword) && !n.Contains("text")) return t;
            }
            // 못 찾으면 CamImage 까지 포함해 다시
            foreach (var t in candidates){
                string n = t.name.ToLowerInvariant();
                if (n.Contains(keyword) && !n.Contains("text")) return t;
            }
            return null;
        }


        public void ShowWithReason(string pointName)
        { Show(pointName); ShowReason(pointName); }

        // ---- API (PlayMaker / UI 버튼 onClick 등에서 호출) ----
        public void Show(string pointName)
        {
            try {
                ResolveTarget();
                if (_img==null && _raw==null) return;
                // 숨겨져 있었다면 다시 활성화(예: PlayMaker가 비활성화한 뒤)
                if (_img!=null && !_img.gameObject.activeSelf) _img.gameObject.SetActive(true);
                if (_raw!=null && !_raw.gameObject.activeSelf) _raw.gameObject.SetActive(true);

                string file = ResolvePath(pointName);
                if (string.IsNullOrEmpty(file) || !File.Exists(file))
                {
                    ShowPlaceholder(); // 미생성/미선택 → 숨기지 않고 자리표시 + 선택 강조
                    Highlight(pointName); _current = pointName;
                    return;
                }

                byte[] data = File.ReadAllBytes(file);
                if (_tex==null) _tex = new Texture2D(2,2,TextureFormat.RGBA32,false);
                if (!_tex.LoadImage(data)) return;

                ApplyTexture(_tex);
                Highlight(pointName); _current = pointName;
            }
            catch (System.Exception e) {
#if UNITY_EDITOR
                Debug.LogWarning(Tag+"Show 최상위 예외(콜백 전파 안 끊김): "+e.Message);
#endif
            }
        }

        void ApplyTexture(Texture2D tex)
        {
            if (_img!=null){
                Sprite prev = _sprite;
                _sprite = Sprite.Create(tex, new Rect(0,0,tex.width,tex.height), new Vector2(0.5f,0.5f), 100f);
                _img.sprite = _sprite;
                _img.preserveAspect = true;               // CamImage transform 유지 + 종횡비만 보존
                _img.color = Color.white;     // ★ 누적 어둡기 제거(기본 white)
                if (prev!=null) SafeDestroy(prev);
            }
            else if (_raw!=null){
                _raw.texture = tex;
                _raw.color = Color.white;     // ★ 누적 어둡기 제거
            }
        }

        void ShowPlaceholder()
        {
            // 스윙 전(파일 없음)에는 회색 자리표시
            if (_graySprite==null){
                var t = new Texture2D(8,8,TextureFormat.RGBA32,false);
                Color32[] px = new Color32[64];
                for (int i=0;i<px.Length;i++) px[i]=new Color32(64,64,64,255);
                t.SetPixels32(px); t.Apply();
                _graySprite = Sprite.Create(t, new Rect(0,0,8,8), new Vector2(0.5f,0.5f), 100f);
            }
            if (_img!=null){ _img.sprite=_graySprite; _img.color=Color.white; }
            else if (_raw!=null){ _raw.texture=_graySprite.texture; _raw.color=Color.white; }
        }

        // 선택된 버튼을 selectedTint로 강조(배경 Image). _normalColors로 원복.
        void Highlight(string pointName)
        {
            foreach (var w in _wired){
                if (w.img==null) continue;
                Color baseCol;
                baseCol = _normalColors.TryGetValue(w.btn, out Color bc) ? bc : Color.white;
                w.img.color = (w.point==pointName) ? selectedTint : baseCol;
            }
        }

        // 마지막으로 본 meta.json 수정 시각
        System.DateTime _metaStamp = System.DateTime.MinValue;
        string _lastSeenStamp = ""; // LastStamp(카메라가 선언한 마지막 도장) 변화 감지
        // 키포인트 폴더 resolve 캐시(2초)
        string _kpCache;
        float _kpCacheAt = -99f;

        string ResolveKeypointsDirCached()
        {
            if (Time.unscaledTime - _kpCacheAt < 2f) return _kpCache;
            _kpCache = ResolveKeypointsDir();
            _kpCacheAt = Time.unscaledTime;
            return _kpCache;
        }

        // SavedMotion/Swing{stamp}/keypoints. swing 이 비면 keypoints/ 를 가진 가장 최근(폴더명 기준) 스윙.
        string ResolveKeypointsDir()
        {
            string root = Path.Combine(SgPaths.PersistentDataPath, "SavedMotion");
            if (!Directory.Exists(root)) return null;
            string folder = swing;
            if (string.IsNullOrEmpty(folder))
            {
                string best = null;
                System.DateTime bestTime = System.DateTime.MinValue;
                foreach (string dir in Directory.GetDirectories(root, "Swing*"))
                {
                    string kp = Path.Combine(dir, "keypoints");
                    if (!Directory.Exists(kp)) continue;
                    string name = Path.GetFileName(dir);
                    System.DateTime t = Directory.GetLastWriteTime(kp);
                    int cmp = best==null ? 1 : string.CompareOrdinal(name, best);
                    if (cmp>0 || (cmp==0 && t>bestTime)) { best=name; bestTime=t; }
                }
                folder = best;
            }
            if (string.IsNullOrEmpty(folder)) return null;
            return Path.Combine(root, folder, "keypoints");
        }

        string ResolvePath(string pointName)
        {
            string dir = ResolveKeypointsDir();
            return string.IsNullOrEmpty(dir) ? null : Path.Combine(dir, pointName + ".png");
        }

        void WarnNoWiring(string where)
        {
            if (_wireWarned) return;
            _wireWarned = true;
#if UNITY_EDITOR
            Debug.LogWarning(Tag+"버튼 배선 없음: "+where);
#endif
        }

        void ApplyDotWarnings()
        {
            if (_wired.Count==0) { WarnNoWiring("ApplyDotWarnings"); return; }

            string resultsDir = ResolveKeypointsDir();
            string meta = "";
            _staleMeta = false;
            if (!string.IsNullOrEmpty(resultsDir)) {
                string mp = Path.Combine(resultsDir, "meta.json");
                if (File.Exists(mp)) {
                    // 스윙 폴더를 지정하지 않았으면(최신 자동) 이번 스윙의 meta 인지 확인한다 —
                    // 결과 대기 도장이 마지막 도장과 같고 meta 의 "swing" 이 Swing{LastStamp} 일 때만 현재 결과로 본다.
                    bool currentOnly = string.IsNullOrEmpty(swing);
                    string text = "";
                    try { text = File.ReadAllText(mp); } catch { text = ""; }
                    if (currentOnly)
                    {
                        string lastStamp = HighSpeedCaptureController.LastStamp;
                        if (string.IsNullOrEmpty(lastStamp) ||
                            !string.Equals(HighSpeedCaptureController.PendingResultStamp, lastStamp,
                                           System.StringComparison.Ordinal))
                        {
                            _staleMeta = true;
                        }
                        else
                        {
                            string metaSw = MetaRootStr(text, "\"swing\": \"");
                            _staleMeta = !string.Equals(metaSw, "Swing" + lastStamp, System.StringComparison.Ordinal);
                        }
                    }
                    if (!_staleMeta) meta = text;
                }
            }
            // verified = 재계산 일치. docV2 이면 검산 완료로 본다.
            _bodyGateFailed = !_staleMeta && MetaRootBool(meta, "\"bodyGateFailed\":");
            float bodyCov = MetaRootFloat(meta, "\"bodyCoverage\": ");
            _bodyCovPct = bodyCov < 0f ? "측정없음" : (Mathf.RoundToInt(bodyCov * 100f) + "%");
            _verified = MetaRootBool(meta, "\"verified\":");
            _docV2 = MetaRootBool(meta, "\"docV2\":");
            if (_docV2) _verified = true;
            _verifyDetail = MetaRootStr(meta, "\"verifyDetail\": \"");
            _reason.Clear();
            // 세션 시작 시각이 없으면 지금으로
            if (_sessionStartUtc == System.DateTime.MinValue) _sessionStartUtc = System.DateTime.UtcNow;
            _red.Clear(); _fail.Clear();
            int warnN=0, wrongN=0;
            foreach (var w in _wired)
            {
                if (w.dot==null) continue;
                string path = string.IsNullOrEmpty(resultsDir) ? null : Path.Combine(resultsDir, w.point + ".png");
                Color c;
                if (_staleMeta)
                {
                    c = dotPendingColor;
                    _reason[w.point] = "이번 스윙을 분석하고 있습니다. 끝나면 자동으로 표시됩니다."; // 경고 없음 아님 → 설명 문구도 명시
                }
                else if (MetaHasKeyFor(meta, w.point, "\"verdict\":"))
                {
                    // 검산 판정이 있으면 그 판정을 그대로 따른다
                    string metaVerdict = MetaStrFor(meta, w.point, "\"verdict\": \"");
                    string metaVReason = MetaStrFor(meta, w.point, "\"verdictReason\": \"");
                    if (metaVerdict == "ok") c = dotVerdictOkColor;
                    else if (metaVerdict == "abnormal") { c = dotWarnColor; warnN++; }
                    else { c = dotWrongColor; wrongN++; _red.Add(w.point); _fail.Add(w.point); }
                    if (!string.IsNullOrEmpty(metaVReason)) _reason[w.point] = metaVReason;
                }
                else if (MetaHasFalseFound(meta, w.point))
                {
                    // 판정 없이 found=false 로 들어온 구간
                    c = dotWrongColor; wrongN++; _red.Add(w.point);
                    string miss = MetaStrFor(meta, w.point, "\"reason\": \"");
                    _reason[w.point] = string.IsNullOrEmpty(miss) ? "이 구간은 안 나왔습니다." : miss;
                }
                else if (string.IsNullOrEmpty(path) || !File.Exists(path))
                {
                    c = dotWarnColor; warnN++;
                    _reason[w.point] = "이 키프레임 이미지가 아직 없습니다. 촬영·분석이 끝나지 않았습니다.";
                }
                else if (!MetaBoolFor(meta, w.point, "\"clubFound\":")
                         || (MetaHasKeyFor(meta, w.point, "\"clubDirect\":")
                             && !MetaBoolFor(meta, w.point, "\"clubDirect\":")))
                { c = dotWrongColor; wrongN++; _red.Add(w.point); }
                else if (MetaBoolFor(meta, w.point, "\"wrong\":") || MetaBoolFor(meta, w.point, "\"bodyWarn\":") || MetaBoolFor(meta,w.point,"\"warn\":"))
                { c = dotWarnColor; warnN++; }
                else c = dotOkColor;
                w.dot.color = c;
                if (!_reason.ContainsKey(w.point)) // verdictReason 우선, 없으면 reason 폴백
                {
                    string raw = MetaStrFor(meta, w.point, "\"reason\": \"");
                    if (!string.IsNullOrEmpty(raw)) _reason[w.point] = raw; // 빈 값으로는 덮어쓰지 않는다
                }
                // 사람 프레이밍 게이트 실패면 설명란에도 같은 근거를 덧붙인다
                if (_bodyGateFailed && !_staleMeta)
                {
                    _reason.TryGetValue(w.point, out string prev);
                    _reason[w.point] = "카메라에 사람이 제대로 안 잡혔습니다(본 " + _bodyCovPct + "). 분석은 했지만 결과를 믿기 어렵습니다. 머리부터 발까지 나오게 맞춰 주세요."
                        + (string.IsNullOrEmpty(prev) ? "" : " " + prev);
                }
            }
            // 분석 결과에 프레이밍 문제(게이트 실패 또는 bodyWarn)가 있을 때만 경고선을 붙인다.
            _analyzedFramingBad = false;
            if (_bodyGateFailed) _analyzedFramingBad = true;
            else if (!_staleMeta) foreach (var w in _wired)
                    if (MetaBoolFor(meta, w.point, "\"bodyWarn\":")) { _analyzedFramingBad = true; break; }
            ApplyFramingLine(); // 폴링 대기 없이 즉시 재평가
            ApplyVerdictFrames();
            ApplyPlayGate();
        }

        // 재생 버튼 색: 결과 없음=기본, 검산 완료=녹색, 재확인 필요=노랑.
        void ApplyPlayGate()
        {
            Transform play = FindChildByName(transform,"PlayButton");
            if (play==null) return;
            Image plate = PlayPlateOf(play);
            bool has = HasKeypoints();
            Color c = !has ? playIdleColor : (_verified ? playReadyColor : playWarnColor);
            if (plate!=null){
                if (!_plateAlpha.ContainsKey(plate)) _plateAlpha[plate]=plate.color.a;
                c.a = _plateAlpha[plate];
                plate.color = c;
            }
            var b = play.GetComponent<Button>();
            if (b!=null){
                bool on = has || playInteractableBeforeVerify;
                b.interactable = on;
                if (on && !b.enabled) b.enabled = true;
                _gateOn = on;
            }
        }

        // 버튼마다 검산 실패 표시용 오른쪽 세로 테두리를 만든다(기본 숨김).
        void EnsureVerdictFrames()
        {
            if (_wired.Count==0) return;
            float W = Mathf.Max(2f, framingAlertWidth);
            foreach (var w in _wired)
            {
                if (w.btn==null || _verdictFrames.ContainsKey(w.point)) continue;
                var rt = w.btn.transform as RectTransform;
                if (rt==null) continue;
                const string frameName = "VerdictFrame_3";
                Transform exist = FindChildByName(rt,frameName);
                Image im = exist!=null ? exist.GetComponent<Image>() : null;
                if (im==null){
                    var go = new GameObject(frameName, typeof(RectTransform), typeof(Image));
                    go.transform.SetParent(rt,false);
                    go.transform.SetAsLastSibling();
                    var srt = (RectTransform)go.transform;
                    srt.anchorMin = new Vector2(1f,0f); srt.anchorMax = new Vector2(1f,1f); srt.pivot = new Vector2(1f,0.5f);
                    srt.offsetMin = new Vector2(-W,0); srt.offsetMax = Vector2.zero;
                    im = go.GetComponent<Image>();
                    im.color = framingAlertColor; im.raycastTarget=false;
                    go.SetActive(false);
                }
                _verdictFrames[w.point] = new Image[]{ im };
            }
        }

        // docV2 검산에서 실패한 키프레임에만 테두리를 켠다.
        void ApplyVerdictFrames()
        {
            EnsureVerdictFrames();
            foreach (var kv in _verdictFrames)
            {
                bool on = _docV2 && !_staleMeta && _fail.Contains(kv.Key);
                foreach (var f in kv.Value)
                {
                    if (f==null) continue;
                    if (f.gameObject.activeSelf!=on) f.gameObject.SetActive(on);
                    if (on) f.color = framingAlertColor;
                }
            }
        }

        // 각 키프레임 버튼 오른쪽 바깥에 세로 빨간선을 만든다(기본 숨김).
        void EnsureFramingLine()
        {
            if (!framingAlertLine) return;
            if (_framingSegs.Count>0 && _framingSegs[0]!=null) return; // 이미 생성됨
            if (_wired.Count==0) { WarnNoWiring("EnsureFramingLine"); return; } // 버튼 아직 미배선 — 다음 호출이 재시도
            _framingSegs.Clear();
            float W = Mathf.Max(2f, framingAlertWidth);
            foreach (var w in _wired)
            {
                if (w.btn==null) continue;
                var rt = w.btn.transform as RectTransform;
                if (rt==null) continue;
                Transform exist = FindChildByName(rt,"FramingAlertSeg");
                if (exist!=null){ var im=exist.GetComponent<Image>(); if (im!=null){ _framingSegs.Add(im); continue; } }
                var go = new GameObject("FramingAlertSeg", typeof(RectTransform), typeof(Image));
                go.transform.SetParent(rt,false);
                go.transform.SetAsLastSibling();
                var srt = (RectTransform)go.transform;
                srt.anchorMin = new Vector2(1f, 0f); srt.anchorMax = new Vector2(1f, 1f);
                srt.pivot = new Vector2(1f, 0.5f);
                srt.offsetMin = new Vector2(-W, 0); srt.offsetMax = Vector2.zero;
                var im2 = go.GetComponent<Image>();
                im2.color = framingAlertColor; im2.raycastTarget=false;
                go.SetActive(false); // 기본 숨김, 판정 결과대로 ApplyFramingLine()이 켠다
                _framingSegs.Add(im2);
            }
        }

        // 라이브 게이트 실패 또는 분석 결과의 프레이밍 문제일 때 경고선을 켠다. 상태가 바뀔 때만 활성 전환.
        void ApplyFramingLine()
        {
            if (!framingAlertLine) return;
            EnsureFramingLine();
            if (_framingSegs.Count==0) return;
            SyncFramingEpoch();
            bool show = OpenCVForUnity.UnityUtils.Helper.SgCamBodyFraming.ReadyGateFailed
                        || _analyzedFramingBad;
            bool changed = false;
            foreach (var seg in _framingSegs)
            {
                if (seg==null) continue;
                if (seg.gameObject.activeSelf!=show){ seg.gameObject.SetActive(show); changed=true; }
                if (show) seg.color = framingAlertColor; // 매 폴링마다 색 갱신
            }
        }


        static UnityEngine.UI.Image PlayPlateOf(Transform play)
        {
            Image best = null; float bestA = -1f;
            for (int i=0;i<play.childCount;i++)
            {
                var img = play.GetChild(i).GetComponent<Image>();
                if (img==null) continue;
                var rt = img.rectTransform;
                float a = Mathf.Abs(rt.rect.width * rt.rect.height);
                if (a>bestA){ bestA=a; best=img; }
            }
            return best;
        }


        // 이번 스윙의 결과 meta 가 있어야 재생 준비로 본다. 옛 스윙 meta(_staleMeta)는 제외.
        bool HasKeypoints()
        {
            if (_staleMeta) return false;
            string resolved = ResolveKeypointsDirCached();
            return !string.IsNullOrEmpty(resolved)
                && File.Exists(Path.Combine(resolved, "meta.json"));
        }

        // stale 여부가 바뀌면 펼쳐진 키프레임을 자리표시/실제 이미지로 바꾼다.
        void SyncStaleImage()
        {
            if (_staleMeta == _prevStale) return;
            _prevStale = _staleMeta;
            if (string.IsNullOrEmpty(_current)) return;
            if (_staleMeta) { ShowPlaceholder(); return; }
            Show(_current);
        }

        // 0.5초마다 meta.json 변화를 확인해 표시를 갱신한다.
        void Update()
        {
            if (Time.unscaledTime < _nextPoll) return;
            _nextPoll = Time.unscaledTime + 0.5f;
            ApplyFramingLine();
            ApplyPadScale();
            string dir = ResolveKeypointsDirCached();
            if (string.IsNullOrEmpty(dir)) return;
            string mp = Path.Combine(dir, "meta.json");
            System.DateTime mtime = File.Exists(mp) ? File.GetLastWriteTimeUtc(mp) : System.DateTime.MinValue;
            string stamp = HighSpeedCaptureController.LastStamp ?? "";
            if (stamp != _lastSeenStamp)
            {
                _lastSeenStamp = stamp;
                _metaStamp = System.DateTime.MinValue;
            }
            if (mtime == _metaStamp)
            {
                if (_gateOn)
                {
                    Transform play = FindChildByName(transform,"PlayButton");
                    Button b = play!=null ? play.GetComponent<Button>() : null;
                    if (b!=null && (!b.enabled || !b.interactable)) ApplyPlayGate();
                }
                return;
            }
            _metaStamp = mtime;
            ApplyDotWarnings();
            SyncStaleImage();
            if (!string.IsNullOrEmpty(_current)) ShowReason(_current);
        }

        public void ShowReason(string pointName)
        {
            bool has = _reason.TryGetValue(pointName, out string msg) && !string.IsNullOrEmpty(msg);
            if (!has)
            {
                if (_verified) msg = "이 키프레임은 정상 검출되었습니다.";
                else if (string.IsNullOrEmpty(_verifyDetail)) msg = "아직 검산 정보가 없습니다. 분석이 끝나면 자동으로 갱신됩니다.";
                else msg = "검산 재확인 필요 — " + _verifyDetail;
            }
            if (reasonText!=null) reasonText.text = CaptureReasonText.Tr(msg);
            if (reasonTitle!=null)
            {
                bool ok = !has && _verified;
                reasonTitle.text = CaptureReasonText.Tr(ok ? "정상 검출" : has ? "검출 안내" : "검산 대기");
                reasonTitle.color = ok ? dotOkColor : (_red.Contains(pointName) ? dotWrongColor : dotWarnColor);
            }
            if (reasonPanel!=null) reasonPanel.SetActive(true);
        }

        public void HideReason()
        {
            if (reasonPanel!=null) reasonPanel.SetActive(false);
        }

        public bool HasReason(string pointName)
        {
            return _reason.TryGetValue(pointName, out string msg) && !string.IsNullOrEmpty(msg);
        }

        // ---- meta.json 간이 파서 ("name": "<point>" 블록 안에서 키를 찾는다) ----
        static bool MetaHasFalseFound(string meta, string point)
        {
            if (string.IsNullOrEmpty(meta)) return false;
            int at = meta.IndexOf("\"name\": \"" + point + "\"", System.StringComparison.Ordinal);
            if (at<0) return false;
            int end = meta.IndexOf("}", at);
            if (end<0) end = meta.Length;
            int k = meta.IndexOf("\"found\":", at, System.StringComparison.Ordinal);
            if (k<0 || k>end) return false;
            k += 8;
            while (k<meta.Length && meta[k]==' ') k++;
            return k+5<=meta.Length && meta.Substring(k,5)=="false";
        }

        static bool MetaRootBool(string meta, string key)
        {
            if (string.IsNullOrEmpty(meta)) return false;
            int k = meta.IndexOf(key, System.StringComparison.Ordinal);
            if (k<0) return false;
            k += key.Length;
            while (k<meta.Length && meta[k]==' ') k++;
            return k+4<=meta.Length && meta.Substring(k,4)=="true";
        }

        static float MetaRootFloat(string meta, string key)
        {
            if (string.IsNullOrEmpty(meta)) return -1f;
            int k = meta.IndexOf(key, System.StringComparison.Ordinal);
            if (k<0) return -1f;
            k += key.Length;
            while (k<meta.Length && meta[k]==' ') k++;
            int e = k;
            while (e<meta.Length && (char.IsDigit(meta[e]) || meta[e]=='.' || meta[e]=='-')) e++;
            if (e<=k || !float.TryParse(meta.Substring(k,e-k), NumberStyles.Float, CultureInfo.InvariantCulture, out float v))
                return -1f;
            return v;
        }

        static string MetaRootStr(string meta, string key)
        {
            if (string.IsNullOrEmpty(meta)) return "";
            int k = meta.IndexOf(key, System.StringComparison.Ordinal);
            if (k<0) return "";
            k += key.Length;
            int q = meta.IndexOf('"', k);
            if (q<=k) return "";
            return meta.Substring(k, q-k);
        }

        static string MetaStrFor(string meta, string point, string key)
        {
            if (string.IsNullOrEmpty(meta)) return "";
            int at = meta.IndexOf("\"name\": \"" + point + "\"", System.StringComparison.Ordinal);
            if (at<0) return "";
            int end = meta.IndexOf('}', at);
            if (end<0) end = meta.Length;
            int k = meta.IndexOf(key, at, System.StringComparison.Ordinal);
            if (k<0 || k>end) return "";
            k += key.Length;
            int q = meta.IndexOf('"', k);
            if (q<=k || q>end) return "";
            return meta.Substring(k, q-k);
        }

        static bool MetaBoolFor(string meta, string point, string key)
        {
            if (string.IsNullOrEmpty(meta)) return false;
            int at = meta.IndexOf("\"name\": \"" + point + "\"", System.StringComparison.Ordinal);
            if (at<0) return false;
            int end = meta.IndexOf('}', at);
            if (end<0) end = meta.Length;
            int k = meta.IndexOf(key, at, System.StringComparison.Ordinal);
            if (k<0 || k>end) return false;
            k += key.Length;
            while (k<meta.Length && meta[k]==' ') k++;
            return k+4<=meta.Length && meta.Substring(k,4)=="true";
        }

        static bool MetaHasKeyFor(string meta, string point, string key)
        {
            if (string.IsNullOrEmpty(meta)) return false;
            int at = meta.IndexOf("\"name\": \"" + point + "\"", System.StringComparison.Ordinal);
            if (at<0) return false;
            int end = meta.IndexOf('}', at);
            if (end<0) end = meta.Length;
            int k = meta.IndexOf(key, at, System.StringComparison.Ordinal);
            return k>=0 && k<=end;
        }

        void OnDestroy()
        {
            if (_tex!=null) SafeDestroy(_tex);
            if (_sprite!=null) SafeDestroy(_sprite);
            if (_graySprite!=null)
            {
                if (_graySprite.texture!=null) SafeDestroy(_graySprite.texture);
                SafeDestroy(_graySprite);
            }
        }

        static void SafeDestroy(Object o)
        {
            if (o==null) return;
            if (Application.isPlaying) Destroy(o);
            else DestroyImmediate(o);
        }
    }
}
