/*
 * Simulates a golf shot on the object that carries this component. Setting start calls
 * hitButton_Click, which turns club head speed, face and path angles and the club's attack angle
 * into a launch speed, launch angles and spins on ball. A coroutine that restarts itself then
 * calls positionTimer_Tick once per step. Each tick spins the transform and asks ball for the next
 * offset from the launch point currPos. It rotates that offset by shootDirection, looks up
 * restitution and drag for the surface tag below, and passes everything to
 * BallisticsCollision.Collision, which chooses flight, bounce or roll and moves currPos after a
 * bounce. The run stops when that call returns false or when end is set.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class Ballistics : MonoBehaviour
{
    public bool start = false;

    public bool end = false;

    /// <summary>
    /// 4.267 cm expressed in metres, so the value is 0.04267.
    /// </summary>
    private float sphereDiameter = 4.267f / 100.0f; // [m]

    /// <summary>
    /// Parallel to coefficientOfRestitution and drags: the value at index i belongs to the surface
    /// tag at index i.
    /// </summary>
    [SerializeField]
    private string[] tags;

    [SerializeField]
    private float[] coefficientOfRestitution;

    [SerializeField]
    private float[] drags;

    [SerializeField]
    private float deltaTime = 0.01f;

    [SerializeField]
    private Ball ball = new Ball();

    public Club club = new Club();

    [SerializeField]
    private Atmosphere atmosphere = new Atmosphere();

    /// <summary>
    /// Maps each surface tag to its restitution; dragList below maps each tag to its drag. Both are
    /// filled once in Start and read by SetCoefficient.
    /// </summary>
    private Hashtable corList = new Hashtable();

    private Hashtable dragList = new Hashtable();

    public float faceAngle;

    public float PathAngle;

    public float clubHeadSpeed;

    [SerializeField]
    private float YAngle;

    public float ZAngle;

    [SerializeField]
    private float YSpin;

    [SerializeField]
    private float ZSpin;

    [SerializeField]
    private float COR;

    [SerializeField]
    private float drag;

    /// <summary>
    /// Origin that ball positions are measured from: the launch point at the hit, then the landing
    /// point after each bounce.
    /// </summary>
    [SerializeField]
    private Vector3 currPos = Vector3.zero;

    private List<Vector3> lists = new List<Vector3>();

    private Queue<Vector3> resultRotQueue = new Queue<Vector3>();

    private Queue<Vector3> resultPosQueue = new Queue<Vector3>();

    public float shootDirection;

    [SerializeField]
    private bool Debugmode;

    private LineRenderer currGraph;

    private Material GraphColor;

    void Start()
    {
        corList.Clear();
        int tagLength = this.tags.Length;
        int corLength = this.coefficientOfRestitution.Length;
        int dragLength = this.drags.Length;

        // Each table is filled only when tags and its value array have the same length. With 3
        // tags and 2 values, maxLength is 3, the check fails and the table stays empty, so every
        // surface falls back to COR 0 or drag 1.
        int maxLength = 0;
        if (tagLength < corLength) maxLength = corLength;
        else maxLength = tagLength;

        if((maxLength <= this.tags.Length) && (maxLength <= this.coefficientOfRestitution.Length))
        {
            for (int i = 0; i < maxLength; i++)
            {
                // Hashtable.Add throws on a repeated key, so each tag may appear only once.
                corList.Add(tags[i], coefficientOfRestitution[i]);
            }
        }

        maxLength = 0;
        if (tagLength < dragLength) maxLength = dragLength;
        else maxLength = tagLength;
        if ((maxLength <= this.tags.Length) && (maxLength <= this.drags.Length))
        {
            for (int i = 0; i < maxLength; i++)
            {
                dragList.Add(tags[i], drags[i]);
            }
        }

        // The default club comes from PlayerPrefs, where a missing numeric key reads as zero, so
        // an unset club has enum value 0 and zero length, weight and attack.
        club.SSN = PlayerPrefs.GetString("DefaultClub_SSN");
        club.clubType = (ClubType)PlayerPrefs.GetInt("DefaultClub_ClubType");
        club.handType = (HandType)PlayerPrefs.GetInt("DefaultClub_HandType");
        club.sharftType = (SharftType)PlayerPrefs.GetInt("DefaultClub_SharftType");
        club.length = PlayerPrefs.GetFloat("DefaultClub_Length");
        club.weight = PlayerPrefs.GetFloat("DefaultClub_Weight");
        club.attack = PlayerPrefs.GetFloat("DefaultClub_Attack");

        int cert = PlayerPrefs.GetInt("DefaultClub_Certification");
        // Any positive stored value counts as certified; zero, a negative value or a missing key
        // counts as not certified.
        if (0 < cert) club.certification = true;
        else club.certification = false;
    }

    void Update()
    {
        // start works as a one-shot trigger: it is cleared right after the launch values are
        // computed, so each set runs one shot.
        if(start == true)
        {
            hitButton_Click();
            end = false;
            start = false;
            resultRotQueue.Clear();
            resultPosQueue.Clear();

            StartCoroutine(Calaculate());
        }
    }

    /// <summary>
    /// Waits about one frame, runs one simulation step, and starts a fresh copy of itself while the
    /// step reports the ball still moving. Setting end to true from outside makes the next copy
    /// stop without stepping.
    /// </summary>
    private IEnumerator Calaculate()
    {
        yield return new WaitForSeconds(Time.deltaTime);
        if(end == false)
        {
            if (positionTimer_Tick())
            {
                StartCoroutine(Calaculate());
            }
            else
            {
                end = true;
            }
        }
    }

    private IEnumerator SetResult()
    {
        yield return null;
        if(end == false)
        {
            if (0 < resultRotQueue.Count)
                transform.localEulerAngles = resultRotQueue.Dequeue();
            if (0 < resultPosQueue.Count)
                transform.position = resultPosQueue.Dequeue();

            StartCoroutine(SetResult());
        }
    }

    private void Calculate()
    {
        while(end == false)
        {
            if( positionTimer_Tick() == false)
            {
                end = false;
            }
        }
    }

    /// <summary>
    /// Order matters here: SetSpeed sets the launch speed and vertical angle first, then SetAngle
    /// adds the side angle and side spin.
    /// </summary>
    private void hitButton_Click()
    {
        atmosphere.SetValue();

        ball.initMotion(); // reset values

        // Calc velocity
        SetSpeed();
        SetAngle();
        // Set Velocity To Ball
        float initV = ball.getInitVelocity();
        // The attack angle is read from the club directly; SetSpeed has already copied the same
        // value into ZAngle.
        float ZA = club.attack; //Club Attack
        float ZR = ZSpin;
        float YA = YAngle;
        float YR = YSpin;
        ball.hit(initV, ZA, ZR, YA, YR);
        // Launch point; positionTimer_Tick adds each rotated trajectory offset to it.
        currPos = transform.position;

        if(Debugmode == true)
        {
            lists.Clear();
            // Each debug shot gets its own new line object with a random colour, so successive
            // paths can be told apart.
            currGraph = CreateLine();
        }
    }

    private string GetObjectString(UnityEngine.Object target)
    {
        // Unity's overloaded comparison also treats a destroyed object as null here.
        if (target != null) return target.ToString();
        return "null";
    }
    
    
    private bool positionTimer_Tick()
    {
        deltaTime = Time.deltaTime;
        float backSpin = ball.getZRPM();
        float sideAndSpin = ball.YRPM;

        Vector3 localRot = transform.localEulerAngles;
        // Spin in rpm becomes degrees per second by dividing by 10. For example, 3000 rpm of
        // backspin at a 0.02 s step adds 6° about x.
        localRot.x += (backSpin / 10) * deltaTime;
        localRot.z += (sideAndSpin / 10) * deltaTime;
        transform.localEulerAngles = localRot;
        Vector3 locCurrPos = ball.calcCurrPosition(atmosphere, ball, deltaTime, Debugmode);
        float ballX = locCurrPos.x;
        float ballY = locCurrPos.y;
        float ballZ = locCurrPos.z;
        // The ball model's axes are remapped to Unity's: its x becomes forward z, its z becomes up
        // y and its y becomes sideways x.
        locCurrPos.z = ballX;
        locCurrPos.y = ballZ;
        locCurrPos.x = ballY;

        Vector3 offset = Vector3.zero;
        // Points from the ball centre to 1 mm below its lowest point; the flight raycast starts
        // there.
        offset.y -= ball.getDiameter() / 2f + 0.001f; // diameter of ball

        Quaternion currentDirectionQuaternion = Quaternion.Euler(0.0f, shootDirection, 0.0f);

        // Also sets COR and drag for the surface under the ball; the returned ground point is
        // passed on as groundPosition.
        Vector3 halfSize = SetCoefficient();

        if(Debugmode ==true)
        {
            lists.Add(transform.position);
            AddLineVertex(currGraph, lists);
        }

        // A zero offset means the step produced no movement: the step counts as still running and
        // the ball stays where it is.
        if (locCurrPos == Vector3.zero) return true;

        // Move
        Vector3 position = transform.position;
        Vector3 normal = Vector3.up; // Temporary

        // Calc Transform
        bool loopEnd = BallisticsCollision.Collision(ball, currentDirectionQuaternion * locCurrPos + currPos, halfSize, offset, currPos, position, currPos, shootDirection, COR, drag, deltaTime, out position, out normal, out currPos);

        transform.position = position;

        // The final position is appended only on the last step, because the point before the move
        // was already added above.
        if (!loopEnd && Debugmode ==true)
        {
            lists.Add(transform.position);
            AddLineVertex(currGraph, lists);
        }

        return loopEnd;
    }

    private Vector3 SetCoefficient()
    {
        Vector3 offset = Vector3.zero;
        offset.y -= ball.getDiameter() / 2f + 0.001f; // diameter of ball

        string tag = "Untagged";
        Vector3 ground = transform.position;
        ground.y = 1000.0f;
        // Probes straight down from height 1000 above the ball's x and z; the first collider hit
        // names the surface.
        if (!BallisticsCollision.FindCoefficientTag(ground, out tag, out ground))
        {
            //Find Tag
            do
            {
                // When the first hit is tagged cameraTag, the probe moves 1 mm along z per try.
                // Each time, CheckCamera casts again from just below that surface until it finds
                // something underneath, and the tag then comes from that lower hit.
                ground.z += 0.001f;
            }
            while (!BallisticsCollision.CheckCamera(ground, offset, out ground));

            tag = BallisticsCollision.hitTag;
        }
        else if (string.Compare(BallisticsCollision.cameraTag, tag) == 0)
        {
            //Find Tag
            do
            {
                ground.z += 0.001f;
            }
            while (!BallisticsCollision.CheckCamera(ground, offset, out ground));

            tag = BallisticsCollision.hitTag;
        }

        // Raises the ground point by the ball radius so it sits at centre height.
        ground.y += ball.getDiameter() / 2f;

        // A surface whose tag is missing from the tables gets no restitution and a drag of 1.
        COR = 0.0f;
        drag = 1.0f;
        if (corList.ContainsKey(tag))
            COR = (float)(corList[tag]);
        if (dragList.ContainsKey(tag))
            drag = (float)dragList[tag];

        return ground;
    }

    private double getSpinRatio(double SpinRateRAD, double Velocity)
    {
        return SpinRateRAD * (sphereDiameter / 2) / Velocity;
    }

    private double getDragCoefficient(double SpinRatio)
    {
        return (float)(0.1403 - 0.3406 * SpinRatio * Math.Log(SpinRatio) + 0.3747 * Math.Pow(SpinRatio, 1.5));
    }

    private double getLiftCoefficient(double SpinRatio)
    {
        return (float)(0.3996 + 0.1583 * Math.Log(SpinRatio) + 0.0379 * Math.Pow(SpinRatio, -0.5));
    }

    private double rpm2Rad(double rpm)
    {
        return 2.0 * Math.PI * rpm / 60;
    }

    private double magnitude(double speedX, double speedY)
    {
        return Math.Sqrt(Math.Pow(speedX, 2) + Math.Pow(speedY, 2));
    }

    private float deg2Rad(float degree)
    {
        return degree * Mathf.PI / 180f;
    }

    private float areaOfCircle(float radius)
    {
        return Mathf.PI * Mathf.Pow(radius, 2);
    }

    private void calcBallFactor(float clubHeadSpeed, float xAngle, float yAngle, float zAngle, float xAxisSpin, float yAxisSpin, float zAxisSpin)
    {

    }

    private LineRenderer CreateLine()
    {
        var lr = new GameObject { name = "Line" }.AddComponent<LineRenderer>();

        if (GraphColor != null)
        {
            lr.sharedMaterial = GraphColor;
        }

        Color color = UnityEngine.Random.ColorHSV();

        lr.startColor = color;
        lr.endColor = color;

        return lr;
    }

    private void AddLineVertex(LineRenderer Line, List<Vector3> points)
    {
        if (Line != null)
        {
            // The whole vertex list is resent on each call, so the line always matches points
            // exactly.
            Line.positionCount = points.Count;
            Line.SetPositions(points.ToArray());
        }
    }

    private void SetAngle()
    {
        float v = 0.0f;
        float yAngle = 0.0f;

        float leftMax = 0.0f;
        float result = 0.0f;
        try
        {
            v = clubHeadSpeed;

            // The side launch angle is half of the path angle minus both face angles. For example,
            // path 4°, face 2° and club face 0° give 1°, while leftMax, used for side spin, is 4 +
            // 2 − 0 = 6.
            yAngle = (PathAngle - faceAngle - club.faceAngle) / 2.0f;
            leftMax = PathAngle + faceAngle - club.faceAngle;
            result = ((PathAngle - faceAngle - club.faceAngle) / 2.0f);
            // A half-angle outside ±90° skips the side angle and the side spin update.
            if (result < -90.0f || 90.0f < result)
            {
                v = 0;
                yAngle = 0;
                // faceAngle is zeroed, while ball.YRPM, YSpin and YAngle keep their previous
                // values.
                faceAngle = yAngle;

                return;
            }

            ball.setYAngle(result);
        }
        catch (OverflowException)
        {
            v = 0;
            yAngle = 0;
        }
        catch (Exception)
        {
            v = 0;
            yAngle = 0;
        }

        float yR = 0.0f;
        // Side spin uses the club head speed rather than the ball speed, and the full leftMax
        // angle rather than the halved one.
        yR = Ball.calcBackSpin(0.9f, v, leftMax, 21.35f / 1000.0f);

        ball.YRPM = yR;

        YSpin = yR;
        YAngle = yAngle;
    }

    private void SetSpeed()
    {
        float v = 0.0f;
        float zAngle = 0.0f;
        float bV = 0.0f; //ball initial Velocity
        float zR = 0.0f;

        try
        {
            v = clubHeadSpeed;
            // ZAngle is overwritten by the club's attack angle, so a value set on the field
            // beforehand has no effect.
            ZAngle = club.attack;
            zAngle = ZAngle;
            // A club head speed below 0 or above 500 aborts here: the ball's launch speed and
            // angle are not set, and ZSpin keeps the previous shot's value.
            if (v < 0 || 500.0f < v)
            {
                v = 0;
                zAngle = 0;
                bV = 0;
                zR = 0;

                return;
            }

            // The initial release speed of the ball after the center of gravity is first hit.
            bV = ball.calcBallVelocity(v, (float)club.HeadMass, 0.83f, zAngle, 1);
            // Backspin is computed from the ball speed just found, the attack angle and the ball
            // radius.
            zR = Ball.calcBackSpin(0.9f, bV, zAngle, ball.getRadius());

            ZSpin = zR;

            ball.setInitVelocity(bV);
            ball.setZAngle(zAngle);
        }
        catch (Exception)
        {
            v = 0;
            zAngle = 0;
            bV = 0;
            zR = 0;
        }
    }

    /// <summary>
    /// Copies only the club type, length, weight, attack and head mass; the club's other fields,
    /// such as SSN, hand type and face angle, stay as loaded.
    /// </summary>
    public void SetPhysicsClub(Club target)
    {
        club.clubType = target.clubType;
        club.length = target.length;
        club.weight = target.weight;
        club.attack = target.attack;
        club.HeadMass = target.HeadMass;
    }

    /// <summary>
    /// Signed square root: −9 becomes −3 and 4 becomes 2, while magnitudes below 1 grow, so 0.25
    /// becomes 0.5.
    /// </summary>
    public void SqrtFaceAngle()
    {
        faceAngle = (Mathf.Sign(faceAngle) * Mathf.Sqrt(Mathf.Abs(faceAngle)));
    }
}
