/*
 * Draws release geometry from a ReleaseOverlay as raw UI triangles. Set stores the projection and
 * timing values and marks the vertices dirty. OnPopulateMesh then rebuilds the whole mesh by
 * mapping normalized points into this rect. Nothing is drawn without a successful projection.
 */
using UnityEngine;
using UnityEngine.UI;

namespace TalvaTo.Coaching {
// ---------- リリース図の重ね書き ----------
// アニメの毎フレーム、オーバーレイの上にリリース図のジオメトリを描く:
//   地面   … 細い線
//   シャフト … グリップからヘッド、停止中は太い実線
//   ゴースト … アドレスのシャフトを点線で
//   ボール … 点、停止直後に波紋
public sealed class AngleGapOverlay : MaskableGraphic {
	static readonly Color IMP = new Color(1f, 0.53926504f, 0f, 1f);

	ReleaseOverlay o;
	/// <summary>
	/// fz is seconds since freezing, negative while moving; ghostA scales only the dashed address
	/// shaft.
	/// </summary>
	float fade, ghostA, fz;
	bool frozen;

	public void Set(ReleaseOverlay ov, float fadeA, float ghostAlpha, bool isFrozen, float freezeT) {
		o = ov;
		fade = fadeA;
		ghostA = ghostAlpha;
		frozen = isFrozen;
		fz = freezeT;
		SetVerticesDirty();
	}

	protected override void OnPopulateMesh(VertexHelper vh) {
		vh.Clear();
		if (o == null || !o.Ok)
			return;
		Rect R = rectTransform.rect;
		// Line width grows with height, with a floor of 1.6.
		float W = Mathf.Max(1.6f, 0.008f * R.height);
		// GroundY is a fraction of the height measured from the bottom.
		float Ground = R.yMin + o.GroundY * R.height;
		Seg(vh, new Vector2(R.xMin + 6f, Ground), new Vector2(R.xMax - 6f, Ground), 1.2f, C(CoachUi.Line, 1f));
		Vector2 Ball = At(R, o.Ball);
		Vector2 GGrip = At(R, o.GhostGrip), GHead = At(R, o.GhostHead);
		Vector2 Grip = At(R, o.Grip), Head = At(R, o.Head);
		if (frozen)
			Seg(vh, Grip, Head, W * 2.2f, C(CoachUi.Primary, 0.95f * fade));
		else
			Seg(vh, Grip, Head, W * 1.2f, new Color(IMP.r, IMP.g, IMP.b, 0.9f * fade));
		Dashed(vh, GGrip, GHead, W * 1.1f, new Color(1f, 1f, 1f, 0.9f * ghostA * fade), W * 3f);
		Dot(vh, Ball, W * 1.5f, C(CoachUi.Body, fade));
		if (frozen && fz >= 0f && fz < 0.3f)
			Ring(vh, Ball, W * (3f + 10f * fz), W * 0.8f, C(CoachUi.Body, (1f - fz / 0.3f) * fade), 24);
	}

	static Color C(Color32 c, float a) {
		Color R = c;
		R.a = a;
		return R;
	}

	/// <summary>
	/// Maps a 0..1 point into the rect, with (0,0) at the bottom-left corner.
	/// </summary>
	static Vector2 At(Rect r, Vector2 q) {
		return new Vector2(r.xMin + q.x * r.width, r.yMin + q.y * r.height);
	}

	/// <summary>
	/// Builds a quad by offsetting both ends half the width along the perpendicular. Zero-length or
	/// invisible segments add nothing.
	/// </summary>
	static void Seg(VertexHelper vh, Vector2 a, Vector2 b, float width, Color c) {
		Vector2 D = b - a;
		if (D.sqrMagnitude < 1e-06f || c.a <= 0.001f)
			return;
		Vector2 N = new Vector2(-D.y, D.x).normalized * (width * 0.5f);
		int I = vh.currentVertCount;
		vh.AddVert(a - N, c, Vector2.zero);
		vh.AddVert(a + N, c, Vector2.zero);
		vh.AddVert(b + N, c, Vector2.zero);
		vh.AddVert(b - N, c, Vector2.zero);
		vh.AddTriangle(I, I + 1, I + 2);
		vh.AddTriangle(I, I + 2, I + 3);
	}

	/// <summary>
	/// Dashes and gaps are equal length; the last dash is clamped at b.
	/// </summary>
	static void Dashed(VertexHelper vh, Vector2 a, Vector2 b, float width, Color c, float dash) {
		float Len = Vector2.Distance(a, b);
		if (Len < 1f || dash <= 0f || c.a <= 0.001f)
			return;
		Vector2 Dir = (b - a) / Len;
		for (float T = 0f; T < Len; T += dash * 2f)
			Seg(vh, a + Dir * T, a + Dir * Mathf.Min(Len, T + dash), width, c);
	}

	/// <summary>
	/// Triangle fan: a centre vertex plus 15 rim vertices whose first and last coincide, giving 14
	/// triangles.
	/// </summary>
	static void Dot(VertexHelper vh, Vector2 c, float r, Color col) {
		if (col.a <= 0.001f)
			return;
		int I = vh.currentVertCount;
		vh.AddVert(c, col, Vector2.zero);
		for (int K = 0; K <= 14; K++) {
			float Ang = 6.2831855f * K / 14f;
			vh.AddVert(c + new Vector2(Mathf.Cos(Ang) * r, Mathf.Sin(Ang) * r), col, Vector2.zero);
			if (K > 0)
				vh.AddTriangle(I, I + K, I + K + 1);
		}
	}

	/// <summary>
	/// Approximates a circle with n separate segment quads, starting from the bottom point.
	/// </summary>
	static void Ring(VertexHelper vh, Vector2 c, float r, float width, Color col, int n) {
		if (col.a <= 0.001f)
			return;
		Vector2 Prev = c + new Vector2(0f, -r);
		for (int K = 1; K <= n; K++) {
			float Ang = 6.2831855f * K / n;
			Vector2 Next = c + new Vector2(Mathf.Sin(Ang) * r, -Mathf.Cos(Ang) * r);
			Seg(vh, Prev, Next, width, col);
			Prev = Next;
		}
	}
}
}
