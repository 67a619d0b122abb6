/*
 * Adjusts a golf ball Rigidbody's linear and angular damping according to the surface it touches,
 * and stops the ball once it has stayed on O.B or hazard ground long enough. Awake builds a
 * tag-keyed table from dragList. The collision callbacks look up the touched collider's tag in
 * that table and add its drag. For untagged terrain, the static helpers read the terrain alphamap
 * at the contact point and name the strongest layer. FixedUpdate and OnCollisionStay each keep
 * their own timer that must run without a break before the body is zeroed and put to sleep.
 * AlphamapWindow serves many terrain-layer lookups from one prefetched alphamap block.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class DragTable : MonoBehaviour
{
    public DragTable()
    {
    }

    /// <summary>
    /// Scales the per-tag Green drag, but only when the FSM int "mode" is not 10.
    /// </summary>
    public float GreenCondition;
    /// <summary>
    /// In mode 10 these replace the Green table entry: they are assigned directly, or added after
    /// division by test_drag when Green_timeout is true.
    /// </summary>
    public float Green_Drag;
    public float Green_AngularDrag;
    public bool Green_timeout;

    /// <summary>
    /// Entry 0 is what Debug_Green and DebugDrag_Green write to, so the list must not be empty when
    /// those are used.
    /// </summary>
    public List<DragProperty> dragList;
    /// <summary>
    /// Shares the same DragProperty objects as dragList, because modifying .drag through an indexer
    /// only compiles for a reference type, so edits made through either collection are seen by
    /// both.
    /// </summary>
    private Dictionary<string, DragProperty> dragDictionary = new Dictionary<string, DragProperty>();
    Rigidbody rb;

    void Awake()
    {
        rb = transform.GetComponent<Rigidbody>();

        foreach (DragProperty item in dragList)
        {
            string tag = item.tag;

            // When several entries share a tag, the first one wins and later ones are never used.
            if (!dragDictionary.ContainsKey(tag))
                dragDictionary.Add(tag, item);
        }
    }

    public float Debug_Green
    {
        set{ dragList[0].drag = value; }
    }

    public void DebugDrag_Green(float drag_)
    {
        dragList[0].drag = drag_;
    }

    public void SetDragValue(string tag, float value)
    {
        // Throws KeyNotFoundException for a tag that was not in dragList at Awake.
        dragDictionary[tag].drag = value;
    }

    /// <summary>
    /// Accumulated only in OnCollisionStay, and separate from _obAirTime.
    /// </summary>
    private float _obContactTime;
    const float OB_CONFIRM_SEC = 0.35f;

    // 공중에서 O.B 지형 위 정지감지를 엄격히 하기 위한 Raycast 프로브 누적 시간
    private float _obAirTime;
    const float OB_AIR_CONFIRM_SEC = 0.6f;

    void FixedUpdate()
    {
        // A sleeping ball clears the air timer but not _obContactTime.
        if (rb == null || rb.IsSleeping()) { _obAirTime = 0f; return; }

        // O.B(OuterBounds) 트리거를 아직 통과하지 못한 볼은 O.B 지형 위에서 정지시키지 않는다.
        // raycast 한 번의 히트가 잠깐 O.B를 가리켜도, 누적 시간이 OB_AIR_CONFIRM_SEC 이상 유지돼야
        // 실제로 O.B 지형 위에 멈춘 것으로 판정(살짝 튕겨도 통과 유지된 경우 정지 방지)
        bool insideOb = false;
        // With IsGIS and GraceHoleOB loaded, HoleOf returning -1 counts as O.B. Without IsGIS, a
        // ray cast from 2 units above the ball must hit a TerrainCollider tagged "O.B". With IsGIS
        // but not loaded, insideOb stays false.
        if (PremiumCourse.IsGIS && GraceHoleOB.Loaded)
            insideOb = GraceHoleOB.HoleOf(transform.position) == -1;
        else if (!PremiumCourse.IsGIS &&
                 Physics.Raycast(transform.position + Vector3.up * 2f, Vector3.down, out RaycastHit _g, 3000f))
            insideOb = _g.collider is TerrainCollider && _g.collider.tag == "O.B";

        // Any step outside O.B restarts the count, so the 0.6 s must be continuous.
        if (!insideOb) { _obAirTime = 0f; return; }

        _obAirTime += Time.fixedDeltaTime;
        // For example, with a 0.02 s fixed step this takes about 30 consecutive steps.
        if (_obAirTime >= OB_AIR_CONFIRM_SEC)
        {
            // After Sleep, the early return above keeps this block from running again until the
            // body wakes.
            rb.linearVelocity = Vector3.zero;
            rb.angularVelocity = Vector3.zero;
            rb.Sleep();
        }
    }

    /// <summary>
    /// Gives a one-off boost on first contact, not scaled by time, unlike the per-step increments
    /// in OnCollisionStay.
    /// </summary>
    private void OnCollisionEnter(Collision collision)
    {
        if (rb == null)
            return;

        string tag = collision.transform.tag;

        // An untagged collider is classified by the dominant terrain layer at the first contact
        // point. "not GIS" or "" only matches the table if such a tag was configured.
        if (tag == "Untagged")
        {
            contactChecker = collision.GetContact(0);
            tag = GetMainTexture(contactChecker.point);
        }

        // Nothing is added while the current club is a putter. This needs PlayerClub.instance and
        // its defaultClub to be set.
        if (dragDictionary.ContainsKey(tag) && PlayerClub.instance.defaultClub.clubType != ClubType.Putter)
        {
            if (tag == "Green")
            {
                // In mode 10 without a timeout, damping is overwritten rather than accumulated,
                // which discards any earlier additions.
                if (PlayMakerGlobals.Instance.Variables.FindFsmInt("mode").Value == 10)
                {
                    if (Green_timeout)
                    {
                        rb.linearDamping += Green_Drag / test_drag;
                        rb.angularDamping += Green_AngularDrag / test_drag;
                    }
                    else
                    {
                        rb.linearDamping = Green_Drag;
                        rb.angularDamping = Green_AngularDrag;
                    }
                }
                else
                {
                    // For example, a drag of 0.5 with GreenCondition 2 adds 1 to both damping
                    // values.
                    rb.linearDamping += dragDictionary[tag].drag * GreenCondition;
                    rb.angularDamping += dragDictionary[tag].drag * GreenCondition;
                }
            }
            else
            {
                rb.linearDamping += dragDictionary[tag].drag;
                rb.angularDamping += dragDictionary[tag].drag;
            }
        }
    }

    public float Speed;
    public float test_drag;

    [SerializeField]
    private float DownhillCorrect;

    static Terrain terrain;

    public GameObject flyEffect;

    /// <summary>
    /// Runs on every physics step for each collider still in contact. The stop timer runs first,
    /// then damping is added.
    /// </summary>
    private void OnCollisionStay(Collision collision)
    {
        if (rb == null)
            return;


        // O.B 또는 Hazard 지형 위에 계속 머물러 있으면 볼을 정지시킨다.
        {
            // 이 볼이 아직 O.B 트리거를 통과하지 못했다면 O.B 지형 위에서 정지시키지 않는다.
            // (O.B 트리거 진입 시점과 볼이 실제 지형에 닿는 OnCollisionStay 가 불일치하여
            //  볼이 O.B 영역 중앙에서 잘못 멈추는 문제 방지)
            string _hitTag = collision.transform.tag;
            // Untagged colliders are classified by terrain here only when IsGIS is true. The
            // damping lookup below classifies them in every case.
            if (_hitTag == "Untagged" && PremiumCourse.IsGIS)
                _hitTag = GetMainTexture(collision.GetContact(0).point);

            // A collider named "PremiumFloor" counts as well. At a 0.02 s step, 0.35 s is about 18
            // steps of continuous contact.
            if (_hitTag == "O.B" || _hitTag == "Hazard" || collision.transform.name == "PremiumFloor")
            {
                _obContactTime += Time.fixedDeltaTime;
                if (_obContactTime >= OB_CONFIRM_SEC)
                {
                    rb.linearVelocity = Vector3.zero;
                    rb.angularVelocity = Vector3.zero;
                    rb.Sleep();
                }
            }
            else
            {
                // Stay is called separately for each touching collider, so contact with any other
                // collider in the same step restarts the timer.
                _obContactTime = 0f;
            }
        }

        // Once linear damping passes 100, the flyEffect toggle and any further accumulation are
        // skipped, but the stop timer above still runs.
        if (rb.linearDamping > 100)
            return;

        string tag = collision.transform.tag;
        if (tag == "Untagged")
        {
            contactChecker = collision.GetContact(0);
            tag = GetMainTexture(contactChecker.point);
        }

        // Hidden while on these surfaces. OnCollisionExit shows it again on any exit.
        if (tag == "Green" || tag == "Fairway" || tag == "Rough" || tag == "Tee")
        {
            if (flyEffect != null)
                flyEffect.SetActive(false);
        }

        if (dragDictionary.ContainsKey(tag))
        {
            if (tag == "Green")
            {
                if (PlayMakerGlobals.Instance.Variables.FindFsmInt("mode").Value == 10)
                {
                    if (Green_timeout)
                    {
                        rb.linearDamping += Green_Drag / test_drag;
                        rb.angularDamping += Green_AngularDrag / test_drag;
                    }
                    else
                    {
                        rb.linearDamping = Green_Drag;
                        rb.angularDamping = Green_AngularDrag;
                    }
                }
                else
                {
                    // Scaled by fixedDeltaTime, so the rate is per second. For example, drag 0.5,
                    // condition 2 and step 0.02 add 0.02 per step, or 1 per second.
                    rb.linearDamping += dragDictionary[tag].drag * Time.fixedDeltaTime * GreenCondition;
                    rb.angularDamping += dragDictionary[tag].drag * GreenCondition * Time.fixedDeltaTime;

                    //내려막에서 거리 감소
                    if (rb.linearVelocity.magnitude < 1f && rb.linearVelocity.y < 0)
                    {
                        rb.linearDamping *= DownhillCorrect;
                    }
                }
            }
            else
            {
                rb.linearDamping += dragDictionary[tag].drag * Time.fixedDeltaTime;
                rb.angularDamping += dragDictionary[tag].drag * Time.fixedDeltaTime;
            }
        }
    }

    /// <summary>
    /// Shows flyEffect again and adds one more step's worth of drag. The raw tag is used without a
    /// terrain lookup, so untagged terrain adds nothing here.
    /// </summary>
    private void OnCollisionExit(Collision collision)
    {
        if (flyEffect != null)
            flyEffect.SetActive(true);

        if (rb != null)
        {
            string tag = collision.transform.tag;

            if (dragDictionary.ContainsKey(tag))
            {
                if (tag == "Green")
                {
                    if (PlayMakerGlobals.Instance.Variables.FindFsmInt("mode").Value == 10)
                    {
                        if (Green_timeout)
                        {
                            rb.linearDamping += Green_Drag / test_drag;
                            rb.angularDamping += Green_AngularDrag / test_drag;
                        }
                        else
                        {
                            rb.linearDamping = Green_Drag;
                            rb.angularDamping = Green_AngularDrag;
                        }
                    }
                    else
                    {
                        rb.linearDamping += dragDictionary[tag].drag * GreenCondition * Time.fixedDeltaTime;
                        rb.angularDamping += dragDictionary[tag].drag * GreenCondition * Time.fixedDeltaTime;
                    }
                }
                else
                {
                    rb.linearDamping += dragDictionary[tag].drag * Time.fixedDeltaTime;
                    rb.angularDamping += dragDictionary[tag].drag * Time.fixedDeltaTime;
                }
            }
        }
    }

    /// <summary>
    /// Holds the latest contact, read only immediately after it is set.
    /// </summary>
    private ContactPoint contactChecker;

    /// <summary>
    /// Static and shared by every instance. Each GetTextureMix call overwrites it.
    /// </summary>
    static TerrainData terrainData;
    static Vector3 terrainPos;

    /// <summary>
    /// 활성 Terrain의 알파맵 레이어별 가중치를 반환한다.
    /// 위치가 알파맵 범위를 벗어나면 null을 반환한다.
    /// </summary>
    static float[] GetTextureMix(Vector3 WorldPos)
    {
        // Assumes an active terrain exists, which GetMainTexture checks before calling.
        terrain = Terrain.activeTerrain;
        terrainData = terrain.terrainData;
        terrainPos = terrain.transform.position;

        // The int cast truncates toward zero, so a point up to one cell before the terrain origin
        // maps to 0, not to -1.
        int x = MapX(terrainData, terrainPos, WorldPos.x);
        int z = MapZ(terrainData, terrainPos, WorldPos.z);
        if (x < 0 || z < 0 || x >= terrainData.alphamapWidth || z >= terrainData.alphamapHeight)
            return null;

        // A 1x1 read returns [1,1,layers], so only the layer axis varies.
        float[,,] alphas = terrainData.GetAlphamaps(x, z, 1, 1);
        float[] result = new float[alphas.GetUpperBound(2) + 1];
        for (int i = 0; i < result.Length; i++)
            result[i] = alphas[0, 0, i];
        return result;
    }

    /// <summary>
    /// GetTextureMix 의 블록 윈도우 버전 — 동일 샘플링 semantics 를 유지한다.
    /// </summary>
    public sealed class AlphamapWindow
    {
        readonly Terrain _terrain;
        readonly TerrainData _td;
        readonly Vector3 _terrainPos;
        readonly float[,,] _block;
        readonly float[] _mix;
        readonly int _x0, _z0, _w, _h;

        /// <summary>
        /// Reads one block spanning both corners, padded by one cell and clamped to the alphamap.
        /// Without an active terrain, _block stays null and every lookup falls back to the static
        /// per-point path.
        /// </summary>
        public AlphamapWindow(Vector3 worldCornerA, Vector3 worldCornerB)
        {
            _terrain = Terrain.activeTerrain;
            if (_terrain == null) return;
            _td = _terrain.terrainData;
            _terrainPos = _terrain.transform.position;

            int x0 = MapX(_td, _terrainPos, Mathf.Min(worldCornerA.x, worldCornerB.x)) - 1;
            int x1 = MapX(_td, _terrainPos, Mathf.Max(worldCornerA.x, worldCornerB.x)) + 1;
            int z0 = MapZ(_td, _terrainPos, Mathf.Min(worldCornerA.z, worldCornerB.z)) - 1;
            int z1 = MapZ(_td, _terrainPos, Mathf.Max(worldCornerA.z, worldCornerB.z)) + 1;
            x0 = Mathf.Clamp(x0, 0, _td.alphamapWidth - 1);
            x1 = Mathf.Clamp(x1, 0, _td.alphamapWidth - 1);
            z0 = Mathf.Clamp(z0, 0, _td.alphamapHeight - 1);
            z1 = Mathf.Clamp(z1, 0, _td.alphamapHeight - 1);
            if (x1 < x0 || z1 < z0) return;

            _x0 = x0;
            _z0 = z0;
            _w = x1 - x0 + 1;
            _h = z1 - z0 + 1;
            _block = _td.GetAlphamaps(_x0, _z0, _w, _h);
            // A single buffer reused by every GetMainTexture call on this window.
            _mix = new float[_block.GetLength(2)];
        }

        public string GetMainTexture(Vector3 WorldPos)
        {
            // Falls back when the window is empty or the active terrain has changed since
            // construction.
            if (_block == null || Terrain.activeTerrain != _terrain)
                return DragTable.GetMainTexture(WorldPos);

            int x = MapX(_td, _terrainPos, WorldPos.x) - _x0;
            int z = MapZ(_td, _terrainPos, WorldPos.z) - _z0;
            if (x < 0 || z < 0 || x >= _w || z >= _h)
                return DragTable.GetMainTexture(WorldPos);

            for (int i = 0; i < _mix.Length; i++)
                _mix[i] = _block[z, x, i];
            return DragTable.MainTextureOf(_mix);
        }
    }

    static int MapX(TerrainData td, Vector3 tPos, float worldX)
    {
        // For example, origin x 100, size 1000, width 512 and worldX 600 give 0.5*512 = 256.
        return (int)((worldX - tPos.x) / td.size.x * td.alphamapWidth);
    }

    static int MapZ(TerrainData td, Vector3 tPos, float worldZ)
    {
        return (int)((worldZ - tPos.z) / td.size.z * td.alphamapHeight);
    }

    /// <summary>
    /// Static, so all callers share the last classification result.
    /// </summary>
    static string layer = "";

    public static string GetMainTexture(Vector3 WorldPos)
    {
        // GIS가 아닌 프리미엄 코스(Terrain 없음)에서는 null 참조 방지
        if (Terrain.activeTerrain == null)
            return "not GIS";

        float[] mix = GetTextureMix(WorldPos);
        if (mix == null)
            return "not GIS";

        return MainTextureOf(mix);
    }

    /// <summary>
    /// GetMainTexture 의 후반부 분류 로직 — mix 배열을 받아 문자열을 결정한다.
    /// GetAlphamaps 호출이 없다.
    /// </summary>
    static string MainTextureOf(float[] mix)
    {
        // Picks the index of the largest weight, but while index 3 leads, a later equal weight
        // takes over. For example, [0,0,0,0.5,0.5,0] gives 4. All zeros, or an empty mix, give 0.
        float f = 0;
        int index = 0;

        for (int i = 0; i < mix.Length; i++)
        {
            if (mix[i] > f)
            {
                index = i;
                f = mix[i];
            }
            else if (index == 3 && mix[i] >= f)
            {
                index = i;
                f = mix[i];
            }
        }

        //Overhit 방지
        //fairway와 o.b가 광범위하게 섞여있는 보정
        if (index == 3)
        {
            if (mix[index] < 0.75f)
            {
                float value = 0f;
                for (int i = 0; i < mix.Length; i++)
                {
                    if (i != 3 && mix[i] > value)
                    {
                        value = mix[i];
                        index = i;
                    }
                }
            }
        }

        // These strings must match the dragList tags for terrain contacts to get drag. An index
        // above 5 gives "".
        switch (index)
        {
            case 0:
                layer = "Fairway";
                break;
            case 1:
                layer = "Bunker";
                break;
            case 2:
                layer = "Green";
                break;
            case 3:
                layer = "O.B";
                layer = "Fairway";
                layer = "O.B";
                break;
            case 4:
                layer = "Rough";
                break;
            case 5:
                layer = "Hazard";
                break;
            default:
                layer = "";
                break;
        }

        return layer;
    }
}
