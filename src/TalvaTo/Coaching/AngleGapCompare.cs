/*
 * Runs a looping two-panel coaching comparison. The left panel shows the player's measured address
 * and impact shaft angles on a flat angle diagram. The right panel renders a release avatar into a
 * render texture and draws a projected shaft overlay on top. Play builds the UI on first use,
 * fills the chips and text, then Restart resets the clock; each Update advances an unscaled clock,
 * maps it onto the avatar clock, projects geometry into the shared ReleaseOverlay and feeds it to
 * the overlay and gap chip. The avatar and its texture are created lazily and torn down on Stop,
 * disable, destroy or a panel size change.
 */
using UnityEngine;
using UnityEngine.UI;

namespace TalvaTo.Coaching {
public sealed class AngleGapCompare : MonoBehaviour {
	/// <summary>
	/// Seconds the avatar holds its address pose at loop start, then seconds of fade-out at loop
	/// end, then the delay before the sentence starts typing.
	/// </summary>
	const float ADDR_HOLD = 1.2f;
	const float FADE_END = 0.35f;
	const float HOLD_BEFORE = 0.6f;

	bool built;
	/// <summary>
	/// Panel size the current render texture was made for; Update compares against it to detect a
	/// resize.
	/// </summary>
	Vector2 builtSize;
	AngleGapPic pic;
	Image nowChip, goalChip, gapChip;
	Text nowText, goalText, goodText, gapText, legend, typeText, help;
	CoachTyper typer;
	RawImage shot;
	AngleGapOverlay overlay;
	RectTransform shotBox;
	GameObject demoRoot;
	ReleaseAvatarDemo demo;
	RenderTexture rt;
	string sentence;
	float clock;
	/// <summary>
	/// picLefty remembers which handedness the diagram currently shows, so mirroring and label
	/// placement change only when it flips.
	/// </summary>
	bool playing, typed, picLefty;
	/// <summary>
	/// Reused every frame: demo.Project fills it, and its GapDeg is cleared when the loop wraps.
	/// </summary>
	readonly ReleaseOverlay proj = new ReleaseOverlay();

	static float PoseEnd {
		get { return 5.95f; }
	}

	static float FreezeAt {
		get { return 3.95f; }
	}

	/// <summary>
	/// Hold, then avatar time from 0.5 up to PoseEnd, then fade-out: 1.2 + 5.45 + 0.35 = 7.0
	/// seconds per loop.
	/// </summary>
	public static float Loop {
		get { return ADDR_HOLD + (PoseEnd - 0.5f) + FADE_END; }
	}

	/// <summary>
	/// Reuses an existing component on the area, so repeated calls never stack duplicates.
	/// </summary>
	public static AngleGapCompare Attach(RectTransform area) {
		AngleGapCompare C = area.GetComponent<AngleGapCompare>();
		if (C == null)
			C = area.gameObject.AddComponent<AngleGapCompare>();
		return C;
	}

	/// <summary>
	/// Uses the shot's own angle only when strictly between 1 and 89 degrees. Otherwise it reads
	/// the z rotation of an analysis-screen transform, normalizes it to -180..180 with DeltaAngle,
	/// and adds 50 (the same offset as AngleGapPic.ROT). For example, z = 350 gives -10, so 40 is
	/// returned. It returns 45 if the transform is missing or the result is out of range.
	/// </summary>
	public static float AddressDeg(ShotInput s) {
		// ShotData Posture 値があればそれを (どこかに入れば自動で効く)
		if (s.AddressDeg > 1f && s.AddressDeg < 89f)
			return s.AddressDeg;
		// いま: 分析画面の addressClub_X 角 + タイロー同値 50°
		GameObject UiMgr = GameObject.Find("UIManager");
		Transform Pose = UiMgr != null
			? UiMgr.transform.Find(
				"AnalysisUI/Detailed Information/BigScreen_Angle Gap/Angle Gap/XClubImage (1)/addressClub_X")
			: null;
		if (Pose == null)
			return 45f;
		float C = Mathf.DeltaAngle(0f, Pose.localEulerAngles.z) + 50f;
		return (C > 1f && C < 89f) ? C : 45f;
	}

	/// <summary>
	/// Creates every child widget once. Tapping restarts the loop only after building and while
	/// playing.
	/// </summary>
	void Build() {
		built = true;
		builtSize = ((RectTransform)transform).rect.size;
		CompareKit.TapToRestart(gameObject, delegate {
			if (built && playing)
				Restart();
		});

		// Panel width and height; the Goal column starts cw + 12 to the right.
		float cw = 426f, ch = 356f;

		nowChip = CompareKit.Chip(transform, "NowChip", 0f, CoachUi.Gold, out nowText);
		goalChip = CompareKit.Chip(transform, "GoalChip", cw + 12f, CoachUi.Primary, out goalText);
		goodText = CoachUi.Label(transform, "Good", 668f, 0f, 200f, 36f, 18, CoachUi.Caption,
			FontStyle.Normal, TextAnchor.MiddleLeft);

		// ----- Now パネル: 実データの角度図 -----
		RectTransform NowPanel = CompareKit.Panel(transform, "Now", 0f, 44f, cw, ch);
		pic = AngleGapPic.Build(NowPanel);

		// ----- Goal パネル: 右利き リリースデモのアバター + 角度ガイド(左利きは鏡映) -----
		Image GoalPanel = CoachUi.Panel(transform, "Goal", cw + 12f, 44f, cw, ch, Color.black, 14f);
		GoalPanel.raycastTarget = false;
		// Clips the avatar image and overlay to the Goal panel.
		GoalPanel.gameObject.AddComponent<RectMask2D>();

		shotBox = CoachUi.Box(GoalPanel.transform, "Avatar", 0f, 0f, cw, ch);
		shotBox.gameObject.AddComponent<CanvasRenderer>();
		shot = shotBox.gameObject.AddComponent<RawImage>();
		shot.raycastTarget = false;
		// Stays hidden until Update gets a successful projection.
		shot.enabled = false;

		RectTransform OvRt = CoachUi.Box(GoalPanel.transform, "Overlay", 0f, 0f, cw, ch);
		OvRt.gameObject.AddComponent<CanvasRenderer>();
		overlay = OvRt.gameObject.AddComponent<AngleGapOverlay>();
		overlay.raycastTarget = false;

		legend = CoachUi.Label(GoalPanel.transform, "Legend", cw - 314f, 10f, 300f, 22f, 15,
			CoachUi.Caption, FontStyle.Bold, TextAnchor.MiddleRight);
		legend.supportRichText = true;
		legend.text =
			"<color=#FFFFFFE6>- - " + CoachTexts.Ui("ag_addr") + "</color>    " +
			"<color=#9EFF00>— " + CoachTexts.Ui("ag_imp") + "</color>";

		gapChip = CoachUi.Pill(GoalPanel.transform, "GapChip", 242f, 84f, 172f, 32f, CoachUi.Primary);
		gapChip.raycastTarget = false;
		gapText = CoachUi.Label(gapChip.transform, "Text", 0f, 0f, 172f, 32f, 18,
			CoachUi.OnPrimary, FontStyle.Bold, TextAnchor.MiddleCenter);
		// Shown by Update only after the avatar freezes.
		gapChip.gameObject.SetActive(false);

		help = CoachUi.Label(transform, "Help", 4f, 412f, 418f, 74f, 16, CoachUi.Caption,
			FontStyle.Normal, TextAnchor.UpperLeft);
		typeText = CoachUi.Label(transform, "Typing", cw + 12f, 412f, cw, 74f, 18, CoachUi.Body,
			FontStyle.Bold, TextAnchor.UpperLeft);
		typeText.supportRichText = true;
		typer = CoachTyper.On(typeText);
	}

	/// <summary>
	/// Moves the legend and gap chip between left and right positions according to picLefty; it
	/// must be rerun whenever picLefty changes.
	/// </summary>
	void PlaceLabels() {
		RectTransform Lg = legend.rectTransform;
		Lg.anchoredPosition = new Vector2(picLefty ? 14f : 112f, Lg.anchoredPosition.y);
		legend.alignment = picLefty ? TextAnchor.MiddleLeft : TextAnchor.MiddleRight;
		RectTransform Gc = gapChip.rectTransform;
		Gc.anchoredPosition = new Vector2(picLefty ? 12f : 242f, Gc.anchoredPosition.y);
	}

	public void Play(CoachResult r, ShotInput s, CoachCriteria c) {
		if (!built)
			Build();
		// A missing gap counts as 0. The impact angle is address minus gap: for example, address
		// 40 and gap 5 give impact 35.
		float sw = float.IsNaN(s.AngleGapDeg) ? 0f : s.AngleGapDeg;
		float addr = AddressDeg(s);
		pic.Set(addr, addr - sw);
		picLefty = TalvaTo.HighSpeedCapture.SwingHandedness.IsLefty;
		// Right-handed swings are drawn mirrored; left-handed swings are not.
		pic.SetMirror(!picLefty);
		PlaceLabels();

		nowText.text = string.Format("{0} {1:0.0}°", CoachTexts.Ui("this"), Mathf.Abs(sw));
		CompareKit.FitChip(nowChip, nowText, 0f);
		nowChip.color = CoachUi.GradeColor(r.Grade);
		goalText.text = CoachTexts.Ui("ag_target");
		// The returned chip width places the Good label 12 units after the goal chip.
		float w = CompareKit.FitChip(goalChip, goalText, 438f);
		goodText.text = string.Empty;
		goodText.rectTransform.anchoredPosition = new Vector2(w + 12f,
			goodText.rectTransform.anchoredPosition.y);

		// Line breaks are flattened to spaces so the help reads as one paragraph.
		help.text = CoachTexts.Phrase("XZAngle_solution").Replace("\r", "")
			.Replace("\n", " ").Trim();
		sentence = CoachTexts.Ui("ag_rule");
		Restart();
	}

	public void Stop() {
		playing = false;
		if (typer != null)
			typer.Stop();
		DestroyDemo();
	}

	/// <summary>
	/// Resets only timing, typing and the chip; an existing avatar demo is kept and continues from
	/// clock 0.
	/// </summary>
	void Restart() {
		clock = 0f;
		typed = false;
		playing = true;
		typeText.text = string.Empty;
		typer.Stop();
		gapChip.gameObject.SetActive(false);
	}

	void Update() {
		if (!playing || !built)
			return;
		RectTransform ThisRt = (RectTransform)transform;
		// A size change of more than one unit drops the demo, and EnsureDemo below rebuilds it at
		// the new resolution in the same frame.
		if (Mathf.Abs(ThisRt.rect.width - builtSize.x) > 1f ||
			Mathf.Abs(ThisRt.rect.height - builtSize.y) > 1f)
			DestroyDemo();

		// Unscaled time keeps the loop running when the time scale is changed. Before holds the
		// previous clock for wrap detection.
		float Now = Time.unscaledDeltaTime, Before = clock;
		clock += Now;
		// The sentence starts typing once per restart.
		if (!typed && clock >= HOLD_BEFORE) {
			typer.Play(sentence, 0.04f, 1.6f, 3.6f);
			typed = true;
		}

		EnsureDemo();
		float Len = Loop, T = clock % Len, TBefore = Before % Len;
		// During the hold the avatar is fixed at 0.3. After that it runs from 0.5, capped just
		// below PoseEnd. At T = 3.0 the avatar is at 0.5 + 1.8 = 2.3, and it reaches FreezeAt
		// (3.95) at T = 4.65.
		float TAvatar = T < ADDR_HOLD ? 0.3f : Mathf.Min(PoseEnd - 0.001f, 0.5f + (T - ADDR_HOLD));
		demo.Clock = TAvatar;                       // アドレスの構えで一時停止する
		bool Ok = demo.Project(proj);
		if (Ok && demo.Lefty != picLefty) {         // 左利き判定変 → 分析画面の帯図も鏡映
			picLefty = demo.Lefty;
			pic.SetMirror(!picLefty);
			PlaceLabels();
		}
		// Fades in over the first 0.3 s and out over the last 0.35 s. For example, T = 6.8 gives
		// (7.0 - 6.8) / 0.35 ≈ 0.57.
		float Fade = T < ADDR_HOLD ? Mathf.Clamp01(T / 0.3f)
			: (T > Len - FADE_END ? Mathf.Clamp01((Len - T) / FADE_END) : 1f);
		shot.enabled = Ok;
		shot.color = new Color(1f, 1f, 1f, Fade);
		bool Frozen = TAvatar >= FreezeAt;
		// Seconds since freezing, or -1 while the avatar is still moving.
		float FzT = Frozen ? TAvatar - FreezeAt : -1f;
		// Ghost alpha rises from 0 at T = 0.2 to 1 at T = 0.7.
		overlay.Set(Ok ? proj : null, Fade, Mathf.Clamp01((T - 0.2f) / 0.5f), Frozen, FzT);

		// 角度の答えは停止してから出す
		bool ShowGap = Ok && Frozen && FzT > 0.3f && !float.IsNaN(proj.GapDeg);
		gapChip.gameObject.SetActive(ShowGap);
		if (ShowGap) {
			gapText.text = string.Format(CoachTexts.Ui("ag_chip"), proj.GapDeg);
			Color A = gapChip.color; A.a = Fade; gapChip.color = A;
		}
		if (T < TBefore) // 巻き戻し
			proj.GapDeg = float.NaN;
	}

	/// <summary>
	/// Texture size is the shot box times the root canvas scale times 1.5, clamped to 64..1024 per
	/// side. For example, a 426×356 box at scale 1 gives 639×534. builtSize is refreshed so the
	/// resize check measures from this build.
	/// </summary>
	void EnsureDemo() {
		if (demo != null)
			return;
		demoRoot = new GameObject("AngleGapAvatarDemos");
		demoRoot.hideFlags = HideFlags.DontSave;
		Canvas CanvasOf = GetComponentInParent<Canvas>();
		float Con = CanvasOf != null ? CanvasOf.rootCanvas.scaleFactor : 1f;
		Rect R = shotBox.rect;
		float Scale = Con * 1.5f;
		int PxW = Mathf.Clamp(Mathf.RoundToInt(R.width * Scale), 64, 1024);
		int PxH = Mathf.Clamp(Mathf.RoundToInt(R.height * Scale), 64, 1024);
		rt = new RenderTexture(PxW, PxH, 24) { antiAliasing = 4, name = "AngleGapAvatar" };
		demo = demoRoot.AddComponent<ReleaseAvatarDemo>();
		demo.GapSide = true;
		demo.Case = ReleaseCase.Normal;
		demo.Offset = new Vector3(-24f, 0f, 0f);
		demo.SetTarget(rt);
		shot.texture = rt;
		builtSize = ((RectTransform)transform).rect.size;
	}

	/// <summary>
	/// Releases the render texture before destroying it, and clears the shot and overlay so no
	/// stale frame stays visible. Every step is null-guarded, so calling it again only repeats the
	/// resets.
	/// </summary>
	void DestroyDemo() {
		if (demoRoot != null)
			Destroy(demoRoot);
		demoRoot = null;
		demo = null;
		if (rt != null) { rt.Release(); Destroy(rt); }
		rt = null;
		if (shot != null) { shot.texture = null; shot.enabled = false; }
		if (overlay != null)
			overlay.Set(null, 0f, 0f, false, -1f);
	}

	/// <summary>
	/// Leaves playing false, so nothing animates again until Play is called.
	/// </summary>
	void OnDisable() {
		Stop();
	}

	void OnDestroy() {
		DestroyDemo();
	}
}

// ---------- 分析画面 Angle Gap を流用した長さ無しの平面図 ----------
sealed class AngleGapPic {
	/// <summary>
	/// Offset subtracted from each angle before rotating an axis; it matches the +50 in AddressDeg.
	/// </summary>
	public const float ROT = 50f;
	const string CLUB = "AnalysisUI/Detailed Information/BigScreen_Angle Gap/Angle Gap/XClubImage (1)/addressClub_X/Club (1)";
	const float SCALE = 1.05f;

	static readonly Vector2 GROUP_POS = new Vector2(74f, 60f);
	static readonly Vector2 XCLUB_POS = new Vector2(22f, 145f);
	static readonly Vector2 AXIS_POS = new Vector2(68f, 38f);
	static readonly Vector2 ADDR_BOX = new Vector2(342.1f, 491f);
	static readonly Vector2 IMP_BOX = new Vector2(352.3f, 491f);
	static readonly Color IMP_TINT = new Color(1f, 0.53926504f, 0f, 1f);
	static readonly Color IMP_TXT = new Color(0.94509804f, 0.5294118f, 0.039215688f, 1f);
	static readonly Vector2 FAR = new Vector2(-233f, -199f);
	static readonly Vector2 NEAR = new Vector2(-39f, -156f);
	static readonly Vector2 CONTENT_C = new Vector2(3f, 134f);

	RectTransform root, axisA, axisI, labA, labI;
	Text numA, numI;

	/// <summary>
	/// A negative x scale mirrors the whole diagram. The root's x offset flips sign with it, so the
	/// content centre stays on the panel centre. With On, the position is (3.15, -140.7).
	/// </summary>
	public void SetMirror(bool On) {
		// 構造は固定、敷かれる本体が水平に鏡映する
		root.localScale = new Vector3(On ? -1f * SCALE : SCALE, SCALE, 1f);
		root.anchoredPosition = new Vector2((On ? 1f : -1f) * CONTENT_C.x * SCALE, -CONTENT_C.y * SCALE);
		// 角度ラベルだけは鏡映で逆向きになるので打ち消す (位置は本体と一緒に鏡映)
		RectTransform NA = labA, NI = labI; Vector3 Un = new Vector3(On ? -1f : 1f, 1f, 1f);
		NI.localScale = Un; NA.localScale = Un;
	}

	/// <summary>
	/// Nests root, then a group stretched 1.1× horizontally, then the club image area, then two
	/// axes sharing one pivot. The club sprites are added only if the analysis sprite is found. The
	/// diagram starts mirrored.
	/// </summary>
	public static AngleGapPic Build(RectTransform panelCenter) {
		AngleGapPic P = new AngleGapPic();
		RectTransform Root = CompareKit.Rect(panelCenter, "AngleGapPic", Vector2.zero, Vector2.zero);
		P.root = Root;
		RectTransform Group = CompareKit.Rect(Root, "Angle Gap", GROUP_POS, new Vector2(100f, 100f));
		Group.localScale = new Vector3(1.1f, 1f, 1f);
		RectTransform XClub = CompareKit.Rect(Group, "XClubImage", XCLUB_POS, new Vector2(311.9f, 183.8f));
		Sprite Club = CompareKit.AnalysisSprite(CLUB);
		P.axisA = CompareKit.Rect(XClub, "addressClub", AXIS_POS, Vector2.one);
		P.axisI = CompareKit.Rect(XClub, "impactClub", AXIS_POS, Vector2.one);
		if (Club != null) {
			CompareKit.Img(P.axisA, "Club", Vector2.zero, ADDR_BOX, Color.white, Club, true);
			CompareKit.Img(P.axisI, "Club", Vector2.zero, IMP_BOX, IMP_TINT, Club, true);
		}
		P.labA = Lab(P.axisA, "Address", Color.white, new Vector2(44f, -33f), new Vector2(150f, 40f), out P.numA);
		P.labI = Lab(P.axisI, "Impact", IMP_TXT, new Vector2(24f, -65f), new Vector2(98.65f, 100f), out P.numI);
		P.SetMirror(true);
		return P;
	}

	/// <summary>
	/// Builds a word label with a larger number text as its child; the number is returned through
	/// num for Set to fill.
	/// </summary>
	static RectTransform Lab(RectTransform axis, string word, Color col, Vector2 numPos, Vector2 numBox, out Text num) {
		RectTransform L = CompareKit.Rect(axis, word + "Label", Vector2.zero, new Vector2(100f, 20f));
		CompareKit.Txt(L, "Word", Vector2.zero, new Vector2(100f, 20f), new Vector2(0.5f, 0.5f), 15, col,
			FontStyle.Bold, TextAnchor.MiddleCenter).text = word;
		num = CompareKit.Txt(L, "Num", numPos, numBox, new Vector2(0.5f, 0.5f), 30, col,
			FontStyle.Bold, TextAnchor.UpperLeft);
		return L;
	}

	/// <summary>
	/// Rotates each axis by its angle minus ROT and counter-rotates its label so the label stays
	/// upright. The labels swap FAR and NEAR positions depending on which angle is larger. For
	/// example, address 40 and impact 35 rotate the axes by -10 and -15, and the address label goes
	/// NEAR.
	/// </summary>
	public void Set(float addr, float imp) {
		float A = addr - ROT, I = imp - ROT;
		axisA.localRotation = Quaternion.Euler(0f, 0f, A);
		axisI.localRotation = Quaternion.Euler(0f, 0f, I);
		bool Up = imp > addr;
		labA.anchoredPosition = Up ? FAR : NEAR;
		labI.anchoredPosition = Up ? NEAR : FAR;
		labA.localRotation = Quaternion.Euler(0f, 0f, -A);
		labI.localRotation = Quaternion.Euler(0f, 0f, -I);
		numA.text = addr.ToString("N1");
		numI.text = imp.ToString("N1");
	}
}
}
