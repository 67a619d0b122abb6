/*
 * Simulates one golf ball from launch to rest, with x forward, y sideways and z as height. hit
 * turns launch speed, elevation and spin into axis velocities and picks rolling or flight. Each
 * later calcCurrPosition call advances one time step and appends the new point to currVector3; in
 * flight it applies gravity plus a spin-dependent drag and lift from calcMagnusAndDrag, using the
 * Atmosphere's density. ProcessGround snaps the latest point onto the ground crossing. HitAgain
 * bounces off a surface normal using the recorded step ending at preIndex. Only initMotion sets
 * preIndex to a nonzero step, so it must run between a flight and its bounce.
 */
using System.Collections.Generic;
using System;
using UnityEngine;

[System.Serializable]
public class Ball
{
    public const float GRAVITY = 9.80665f;
    public const int MAX_COUNT = 65535;
    public const float MAX_MASS = 0.04593f;
    public const float MIN_MASS = 0.000010f;

    public const float MAX_DIAMETER = 0.0427f;
    public const float MIN_DIAMETER = 0.0411f;
    public const float MAX_COMPRESSION = 0.9f;
    public const float MIN_COMPRESSION = 0.84f;
    public const float MIN_HARDNESS = 1;
    public const float MAX_HARDNESS = 1;
    public static int TOTAL_COUNT = 0;
    /// <summary>
    /// Milliseconds: hit and HitAgain store it, and calcAvgForce divides it by 1000 to get seconds.
    /// </summary>
    public const float CONTACT_TIME = 3;
    public const float MAX_SPEED = 500;
    float mass;
    float diameter;
    Dimple dimple;
    float compression;
    public const float defaultZAngle = 8.5f;
    public const float defaultYAngle = 1.5f;

    /// <summary>
    /// Slot in currVector3 of the latest point. calcCurrPosition advances it once per moving or
    /// rolling step, and the velocity properties read it together with the slot before it.
    /// </summary>
    int index;
    [SerializeField]
    private float yRPM;

    public float YRPM
    {
        get { return yRPM; }
        set { yRPM = value; }
    }

    [SerializeField]
    private float zRPM;

    SYSTEM_STATUS systemStatus;
    public MOTION_STATUS motionStatus;

    float initVelocity;
    float xAxisVelocity;
    float zAxisVelocity;
    float zAngle;
    float yAngle;

    float currX;
    float currY;
    float currZ;
    float xStep;
    float yStep;
    float zStep;
    Vector3 drag;
    float contactTime;
    /// <summary>
    /// Static, so every Ball shares it; each calcBackSpin call, instance or static, overwrites the
    /// last value.
    /// </summary>
    static float backSpin = 0;

    bool isMaxHeight = false;
    string name;
    int hitCount;
    /// <summary>
    /// Copy of index saved by initMotion; HitAgain treats the step ending there as the incoming
    /// motion.
    /// </summary>
    int preIndex;
    /// <summary>
    /// Weight in newtons; at MAX_MASS it is 0.04593 × 9.80665 ≈ 0.450.
    /// </summary>
    public float Gravity
    {
        get
        {
            return GRAVITY * mass;
        }
    }

    /// <summary>
    /// Uses currentVelocity, which is the length of the last step, not a speed divided by time.
    /// </summary>
    public float KineticEnergy
    {
        get
        {
            return 0.5f * mass * currentVelocity * currentVelocity;
        }
    }
    /// <summary>
    /// Same formula as KineticEnergy, with the spin surface speed in place of the path speed.
    /// </summary>
    public float RotationKineticEnergy
    {
        get
        {
            return 0.5f * mass * currentRotateVelocity * currentRotateVelocity;
        }
    }
    public void setSystemStatus(SYSTEM_STATUS status)
    {
        systemStatus = status;
    }
    public void setMotionStatus(MOTION_STATUS status)
    {
        motionStatus = status;
    }

    public SYSTEM_STATUS getSystemStatus()
    {
        return systemStatus;
    }
    public MOTION_STATUS getMotionStatus()
    {
        return motionStatus;
    }

    /// <summary>
    /// Path of positions starting at the origin; hit and HitAgain clear it back to that single
    /// point.
    /// </summary>
    List<Vector3> currVector3 = new List<Vector3>();
    /// <summary>
    /// A new ball starts at the largest mass, diameter and compression and waits in INIT_STOP, so
    /// its first calcCurrPosition call only switches it to MOVING.
    /// </summary>
    public Ball()
    {
        this.setMass(MAX_MASS);
        this.setDiameter(MAX_DIAMETER);
        this.setCompression(MAX_COMPRESSION);
        this.dimple = new Dimple();
        systemStatus = SYSTEM_STATUS.CREATE;
        motionStatus = MOTION_STATUS.INIT_STOP;
    }
    public Ball(float mass, float diameter) : this()
    {
        setMass(mass);
        setDiameter(diameter);
    }
    public Ball(float mass, float diameter, float hardness, float compression,
        Color color, int dimpleCount) : this(mass, diameter)
    {
        setMass(mass);
        setDiameter(diameter);
        setCompression(compression);
        dimple.setCount(dimpleCount);
    }
    public void setZRPM(float zRPM)
    {
        this.zRPM = zRPM;
    }
    public float getZRPM()
    {
        return zRPM;
    }
    public void setYRPM(float yRPM)
    {
        this.yRPM = yRPM;
    }
    public float getYRPM()
    {
        return yRPM;
    }
    public void setZAngle(float zAngle)
    {
        this.zAngle = zAngle;
    }
    public float getZAngle()
    {
        return zAngle;
    }
    public void setYAngle(float yAngle)
    {
        this.yAngle = yAngle;
    }
    public float getYAngle()
    {
        return yAngle;
    }
    public void setContactTime(float time)
    {
        contactTime = time;
    }
    public float getContactTime()
    {
        return contactTime;
    }
    public void setInitVelocity(float velocity)
    {
        initVelocity = velocity;
    }
    public float getInitVelocity()
    {
        return initVelocity;
    }
    public void setMass(float mass)
    {
        this.mass = mass;
    }
    public float getMass()
    {
        return mass;
    }
    public void setDiameter(float diameter)
    {
        this.diameter = diameter;
    }
    public float getDiameter()
    {
        return diameter;
    }
    public void setCompression(float compression)
    {
        this.compression = compression;
    }
    public float getCompression()
    {
        return compression;
    }

    public void setDimpleCount(int count)
    {
        dimple.setCount(count);
    }

    public int getDimpleCount()
    {
        return dimple.getCount();
    }
    public void setName(string name)
    {
        this.name = name;
    }
    public float getRadius()
    {
        return getDiameter() / 2;
    }
    public string getName()
    {
        return name;
    }
    public void setHitCount(int hitCount)
    {
        this.hitCount = hitCount;
    }
    public int getHitCount()
    {
        return hitCount;
    }
    public void init()
    {

    }
    /// <summary>
    /// Zeroes position and step totals, then saves index into preIndex before resetting it. hit
    /// clears currVector3 but not index, so this call keeps index in step with the list.
    /// </summary>
    public void initMotion()
    {
        currX = 0;
        currY = 0;
        currZ = 0;
        xStep = 0;
        yStep = 0;
        zStep = 0;
        preIndex = index;
        index = 0;
    }
    /// <summary>
    /// Ball mass is converted to grams, so clubMass is in grams. Example: 40 m/s with a 200 g club
    /// and a 45.93 g ball gives 40 × 2 / 1.2297 ≈ 65.1 m/s.
    /// </summary>
    public float calcIdealBallVelocity(float clubHeadVelocity, float clubMass)
    {
        return clubHeadVelocity * (2 / (1 + ((mass * 1000) / clubMass)));
    }

    /// <summary>
    /// Like the ideal case, but uses (1 + cor) in place of 2, multiplies by the cosine of the loft,
    /// and loses 14% per unit of miss. Example: 40 m/s, 200 g club, cor 0.83, 10° loft and miss 0
    /// give about 58.6 m/s.
    /// </summary>
    public float calcBallVelocity(float clubHeadVelocity, float clubMass, float cor
                                  , float loftAngle, float miss)
    {
        return clubHeadVelocity * (1 + cor) / (1 + ((mass * 1000) / clubMass)) * Mathf.Cos(deg2Rad(loftAngle))
            * (1 - (0.14f * miss));
    }
    /// <summary>
    /// Momentum over contact time in seconds, e.g. 0.04593 kg × 65 m/s / 0.003 s ≈ 995 N.
    /// </summary>
    public float calcAvgForce()
    {
        return mass * initVelocity / (getContactTime() / 1000);
    }
    public float calcImpulse(float newton, float contactTime)
    {
        return newton * contactTime; ;
    }

    /// <summary>
    /// Reads this ball's compression, initVelocity, zAngle and radius.
    /// </summary>
    public float calcBackSpin(Ball ball)
    {
        backSpin = 0.714285714f * compression * (initVelocity * Mathf.Sin(deg2Rad(zAngle)) / getRadius()) * 10;
        return backSpin;
    }

    /// <summary>
    /// 0.714285714 is 5/7. Example: compression 0.9, 65 m/s, 10° and radius 0.02135 m give 0.9 ×
    /// 5/7 × (11.29 / 0.02135) × 10 ≈ 3400.
    /// </summary>
    public static float calcBackSpin(float compression, float initVelocity, float initAngle, float radius)
    {
        backSpin = 0.714285714f * compression * (initVelocity * Mathf.Sin(deg2Rad(initAngle)) / radius) * 10;
        return backSpin;
    }

    /// <summary>
    /// zAngle is the launch elevation in degrees and splits initVelocity into a forward x part and
    /// an upward z part; yAngle sets the sideways heading used by later steps.
    /// </summary>
    public void hit(float initVelocity, float zAngle, float zRPM, float yAngle, float yRPM)
    {
        currVector3.Clear();
        currVector3.Add(Vector3.zero);
        xAxisVelocity = initVelocity * Mathf.Cos(deg2Rad(zAngle));
        zAxisVelocity = initVelocity * Mathf.Sin(deg2Rad(zAngle));
        setZAngle(zAngle);
        setYAngle(yAngle);
        setZRPM(zRPM);
        setYRPM(yRPM);
        setContactTime(CONTACT_TIME);

        float newZAngle = deg2Rad(zAngle);
        // Launch energy times the sine of elevation is compared with the weight. Example: 10 m/s
        // at 10° gives 2.30 × 0.174 ≈ 0.40, below 0.45, so the ball rolls; any positive-mass ball
        // launched at 0° rolls.
        if (((0.5f * mass * initVelocity * initVelocity) * Mathf.Sin(newZAngle)) < Gravity)
        {
            motionStatus = MOTION_STATUS.ROLLING;
            // Rescales both spin rates so the surface speed from spin matches the launch speed. If
            // both RPMs are zero, forward spin is set so its surface speed matches the launch speed.
            if (currentRotateVelocity == 0)
            {
                // Example: 2 m/s on a 0.0427 m ball gives 2 / 0.1341 ≈ 14.9 turns per second,
                // about 895 rpm.
                setZRPM(initVelocity / (Mathf.PI * diameter) * 60);
            }
            else
            {
                // One ratio for both spins keeps their proportion, so the spin axis is unchanged.
                float sc = initVelocity / currentRotateVelocity;
                setZRPM(zRPM * sc);
                setYRPM(yRPM * sc);
            }
        }
        else
        {
            // Flight starts in INIT_STOP; the next calcCurrPosition call switches it to MOVING.
            motionStatus = MOTION_STATUS.INIT_STOP;
        }
    }

    /// <summary>
    /// Reflects the last recorded step off the surface and restarts the flight from there. It reads
    /// preIndex − 1, so preIndex must be at least 1.
    /// </summary>
    public void HitAgain(Vector3 normal, float cor, float deltaTime)
    {
        var inVelocity = currVector3[preIndex] - currVector3[preIndex - 1];
        // The normal's components are reordered as (z, x, y) before the reflection.
        var normalNew = new Vector3(normal.z, normal.x, normal.y);

        var newVelocity = Vector3.Reflect(inVelocity, normalNew);
        newVelocity = newVelocity.normalized;
        // The new sideways and elevation angles come from the arcsine of the unit direction's y
        // and z parts.
        yAngle = rad2Deg(Mathf.Asin(newVelocity.y));

        // Step length over deltaTime gives the incoming speed, which is then scaled by the
        // restitution cor; both spins are scaled by cor as well.
        var mag = (currVector3[preIndex] - currVector3[preIndex - 1]).magnitude * cor / deltaTime;
        var dd = newVelocity.normalized;

        zAngle = rad2Deg(Mathf.Asin(dd.z));
        xAxisVelocity = (mag * Mathf.Cos(deg2Rad(zAngle)));
        zAxisVelocity = (mag * Mathf.Sin(deg2Rad(zAngle)));
        zRPM *= cor;
        yRPM *= cor;
        setContactTime(CONTACT_TIME);
        setMotionStatus(MOTION_STATUS.INIT_STOP);
        preIndex = 0;
        // Only currVector3, preIndex, the status and the velocities are reset here; position
        // totals and index keep their values until initMotion runs.
        currVector3.Clear();
        currVector3.Add(Vector3.zero);
    }





    public enum SYSTEM_STATUS
    {
        CREATE = 1,
        DESTORY = -1,
        SELECTED = 10
    }
    /// <summary>
    /// Some values are single bits and others plain numbers; the shown code compares them only with
    /// == and switch, never as flags.
    /// </summary>
    public enum MOTION_STATUS
    {
        INIT_STOP = 1,
        HIT = 1 << 1,
        MOVING = 1 << 2,
        MOVED_AFTER_STOP = 1 << 3,
        SAME_GROUND = 1 << 4,
        LANDED = 1 << 5,

        ASCENDING = 1 << 8,
        FLYING = 1 << 9,
        HIGHEST_HEIGHT = 1 << 10,
        DESCENDING = 1 << 11,

        GONE = 7,
        READY = 11,
        PASSED = 12,

        #region 이전 state

        ROLLING = 30,
        BOUNCING = 31,
        SPINNING = 32,
        FORWARD_SPIN = 33,
        BACKWARD_SPIN = 33,
        IN_WATER = 40,
        IN_BUNKER = 41,
        IN_HOLECUP = 42,
        #endregion



    }

    /// <summary>
    /// Returns a Korean message for five statuses and a general unknown-state message for all
    /// others.
    /// </summary>
    public string getMotionStatusString()
    {
        string motionStatus = "";
        switch ((int)getMotionStatus())
        {
            case (int)MOTION_STATUS.INIT_STOP:
                motionStatus = "공을 0,0,0에 놓았어요.";
                break;
            case (int)MOTION_STATUS.MOVING:
                motionStatus = "공이 움직여요.";
                break;
            case (int)MOTION_STATUS.HIGHEST_HEIGHT:
                motionStatus = "공이 최고 높이예요.";
                break;
            case (int)MOTION_STATUS.LANDED:
                motionStatus = "공이 땅에 닿았어요.";
                break;
            case (int)MOTION_STATUS.MOVED_AFTER_STOP:
                motionStatus = "공의 멈췄어요.";
                break;
            default:
                motionStatus = "알수 없는 상태";
                break;
        }
        return motionStatus;
    }

    /// <summary>
    /// Call once per time step. INIT_STOP only switches to MOVING; MOVING takes an explicit Euler
    /// step with drag and gravity; ROLLING moves at the spin surface speeds; any other status
    /// returns the current point unchanged.
    /// </summary>
    public Vector3 calcCurrPosition(Atmosphere atmosphere, Ball ball, float deltaTime, bool debugmode)
    {
        if (getMotionStatus() == MOTION_STATUS.INIT_STOP)
        {
            setMotionStatus(MOTION_STATUS.HIT);
            setMotionStatus(MOTION_STATUS.MOVING);
        }
        else if (getMotionStatus() == MOTION_STATUS.MOVING)
        {
            index++;
            // Drag and lift use the passed ball's diameter and forward spin, but this ball's
            // velocities and mass.
            drag = calcMagnusAndDrag(atmosphere.getAirDensity(), ball.getDiameter(), ball.getZRPM());
            xAxisVelocity -= drag.x * deltaTime;
            xStep = xAxisVelocity * deltaTime;
            currX += xStep;
            // Gravity and the z part of drag change the upward velocity before the step is taken,
            // so the step uses the updated velocity.
            zAxisVelocity -= GRAVITY * deltaTime;
            zAxisVelocity -= drag.z * deltaTime;
            zStep = zAxisVelocity * deltaTime;
            currZ += zStep;
            // Side-spin surface speed times the step: 600 rpm on 0.0427 m gives 10 × 0.134 ≈ 1.34
            // m/s, about 0.0134 m per 0.01 s step.
            float sideStep = yRPM / 60 * Mathf.PI * diameter * deltaTime;
            yStep += sideStep;
            // Sideways position is the heading offset x·tan(yAngle) plus the spin drift summed in
            // yStep.
            currY = currX * Mathf.Tan(deg2Rad(yAngle));
            currY += yStep;
            currVector3.Add(new Vector3(currX, currY, currZ));
            Vector3 ground = Vector3.zero;
            ground = calcGround(currVector3[index - 1], currVector3[index]);
            // ground.x is the slope of the last step in the x–z plane, so the first non-rising
            // step flags the top of the flight.
            if (ground.x <= 0 && !isMaxHeight)
            {
                isMaxHeight = true;
            }
        }
        else if (getMotionStatus() == MOTION_STATUS.ROLLING)
        {
            index++;
            // Rolling speed is the spin surface speed, rpm / 60 × π × diameter: forward from zRPM
            // and sideways from yRPM. Height stays put, and this branch applies no friction
            // itself.
            var yRPS = yRPM / 60;
            var zRPS = zRPM / 60;
            var yCurrentVelocity = yRPS * Mathf.PI * diameter;
            var zCurrentVelocity = zRPS * Mathf.PI * diameter;
            xStep = zCurrentVelocity * deltaTime;
            currX += xStep;
            yStep = yCurrentVelocity * deltaTime;
            currY += yStep;
            currVector3.Add(new Vector3(currX, currY, currZ));
        }
        return currVector3[index];
    }

    /// <summary>
    /// Replaces the latest point with the spot where the last step's line crosses height 0, keeping
    /// the sideways position; it needs at least two points.
    /// </summary>
    public void ProcessGround()
    {
        Vector3 ground = Vector3.zero;
        ground = calcGround(currVector3[index - 1], currVector3[index]);
        Vector3 point = currVector3[index];
        point.x = ground.z;
        point.y = currY;
        point.z = 0;
        currVector3[index] = point;
    }

    /// <summary>
    /// Fits z = slope·x + intercept through the two points and returns (slope, intercept, root).
    /// Example: (10, 2) to (12, −1) gives slope −1.5, intercept 17, and height 0 at x ≈ 11.33.
    /// </summary>
    public Vector3 calcGround(Vector3 prevPoint, Vector3 currPoint)
    {
        Vector3 line = Vector3.zero;
        line.x = (prevPoint.z - currPoint.z) / (prevPoint.x - currPoint.x);
        line.y = prevPoint.z - line.x * prevPoint.x;
        try
        {
            line.z = -(line.y / line.x);
        }
        catch (DivideByZeroException)
        {
        }
        return line;
    }

    public static float rpm2Rad(float rpm)
    {
        return 2 * Mathf.PI * rpm / 60;
    }
    public static float getCrossSectionalArea(float radius)
    {
        return Mathf.PI * Mathf.Pow(radius, 2);
    }


    /// <summary>
    /// Uses the full diameter: 3000 rpm (314.16 rad/s) at 60 m/s gives 314.16 × 0.0427 / 60 ≈
    /// 0.224.
    /// </summary>
    private float calcSpinRatio(float diameter, float omega, float velocity)
    {
        return (omega * diameter) / velocity;
    }
    private float calcDragCoefficient(float spinRatio)
    {
        // Log of a zero spin ratio is negative infinity, so zero spin uses the formula's limit;
        // zero speed still gives a NaN coefficient.
        if (spinRatio == 0)
        {
            return 0.1403f;
        }
        return 0.1403f - 0.3406f * spinRatio * Mathf.Log(spinRatio) + 0.3747f * Mathf.Pow(spinRatio, 1.5f);
    }
    /// <summary>
    /// Zero spin gives no lift and avoids taking the log of 0.
    /// </summary>
    private float calcLiftCoefficient(float diameter, float omega, float velocity)
    {
        float spinRatio = 0;
        spinRatio = calcSpinRatio(diameter, omega, velocity);
        if (spinRatio == 0)
        {
            return 0;
        }
        return 0.3996f + 0.1583f * Mathf.Log(spinRatio) + 0.0379f * Mathf.Pow(spinRatio, -0.5f);
    }
    /// <summary>
    /// Returns decelerations to subtract. The x part is drag on x plus lift times z velocity; the z
    /// part is drag on z minus lift times x velocity, so forward motion makes lift push up. The y
    /// part is 0. Example: spin ratio 0.224 gives Cd ≈ 0.294 and Cl ≈ 0.243.
    /// </summary>
    private Vector3 calcMagnusAndDrag(float density, float diameter, float rpm)
    {
        float vel = magnitude(xAxisVelocity, zAxisVelocity);
        float omega = rpm2Rad(rpm);

        float spinRatio = calcSpinRatio(diameter, omega, vel);
        float Cd1 = calcDragCoefficient(spinRatio);
        float Cl1 = calcLiftCoefficient(diameter, omega, vel);
        // Shared factor ρ·A·v / (2m); with 1.21 kg/m³, 60 m/s and this ball's default size and
        // mass it is about 1.13.
        float C = density * getCrossSectionalArea(getRadius()) * vel / (2 * getMass());

        float raw1 = C * (Cd1 * xAxisVelocity + Cl1 * zAxisVelocity);
        float raw3 = C * (Cd1 * xAxisVelocity - Cl1 * xAxisVelocity);
        raw3 = 0;
        float raw2 = C * (Cd1 * zAxisVelocity - Cl1 * xAxisVelocity);
        return new Vector3(raw1, raw3, raw2);
    }

    /// <summary>
    /// Sideways offset x·tan(yAngle), written as x / cos × sin.
    /// </summary>
    private float calcYPos(float xPos)
    {
        return (xPos / Mathf.Cos(deg2Rad(yAngle))) * Mathf.Sin(deg2Rad(yAngle));
    }
    /// <summary>
    /// Compares the first point's height, not the height change, with the x gap, and returns
    /// radians. Example: (10, 3) to (14, 0) gives acos(4/5) ≈ 0.644.
    /// </summary>
    public float calcAngleOfincidence(Vector3 point1, Vector3 point2)
    {
        float xLength = point2.x - point1.x;
        float zLength = point1.z;
        float distance = Mathf.Sqrt(Mathf.Pow(xLength, 2) + Mathf.Pow(zLength, 2));
        return Mathf.Acos(xLength / distance);
    }

    /// <summary>
    /// Scales each spin by the fraction left after one step of friction (drag times the cosine of
    /// the slope, times gravity) plus the slope's pull; slopes are in degrees.
    /// </summary>
    public void subtractspinfromdrag(float drag, float slopeX, float slopeY, float deltaTime)
    {
        float hitXDrag = drag * Mathf.Cos(deg2Rad(slopeX));
        float hitYDrag = drag * Mathf.Cos(deg2Rad(slopeY));

        var deltaXRotateVelocity = GRAVITY * hitXDrag * deltaTime;
        var deltaYRotateVelocity = GRAVITY * hitYDrag * deltaTime;

        var zSub = currentRotateVelocity - deltaXRotateVelocity + deltaTime * GRAVITY * Mathf.Sin(deg2Rad(slopeX));
        var ySub = currentRotateVelocity - deltaYRotateVelocity + deltaTime * GRAVITY * Mathf.Sin(deg2Rad(slopeY));

        var zres = zSub / currentRotateVelocity;
        var yres = ySub / currentRotateVelocity;

        // Net deceleration on a slope is friction minus the downhill pull; drag 0.3 on flat ground
        // gives 9.80665 × 0.3 ≈ 2.94.
        var zLandingSlip = GRAVITY * (drag * Mathf.Cos(deg2Rad(Mathf.Abs(slopeX))) - Mathf.Sin(deg2Rad(Mathf.Abs(slopeX))));
        var yLandingSlip = GRAVITY * (drag * Mathf.Cos(deg2Rad(Mathf.Abs(slopeY))) - Mathf.Sin(deg2Rad(Mathf.Abs(slopeY))));

        // A spin whose surface speed per deltaTime lies within that threshold on its own sign's
        // side is stopped. Example: 0.02 m/s over 0.01 s is 2, under 2.94, so forward spin drops
        // to 0.
        if (0 < currentRotateVelocityVector.z)
        {
            if (currentRotateVelocityVector.z / deltaTime <= zLandingSlip)
            {
                zres = 0;
            }
        }
        else
        {
            if (zLandingSlip <= currentRotateVelocityVector.z / deltaTime)
            {
                zres = 0;
            }
        }

        if (0 < currentRotateVelocityVector.y)
        {
            if (currentRotateVelocityVector.y / deltaTime <= yLandingSlip)
            {
                yres = 0;
            }
        }
        else
        {
            if (yLandingSlip <= currentRotateVelocityVector.y / deltaTime)
            {
                yres = 0;
            }
        }
        // Side spin follows slopeY and forward spin follows slopeX.
        yRPM = yres * yRPM;
        zRPM = zres * zRPM;
    }
    /// <summary>
    /// Length of the last step, not divided by time; 0 until a second point exists.
    /// </summary>
    public float currentVelocity
    {
        get
        {
            if (1 < currVector3.Count)
            {
                return (currVector3[index] - currVector3[index - 1]).magnitude;
            }
            return 0;
        }
    }

    public Vector3 currentVelocityVector
    {
        get
        {
            if (1 < currVector3.Count)
            {
                return currVector3[index] - currVector3[index - 1];
            }
            return Vector3.zero;
        }
    }

    /// <summary>
    /// Same step length with the height change dropped.
    /// </summary>
    public float currentVelocityXY
    {
        get
        {
            if (1 < currVector3.Count)
            {
                var c = currVector3[index] - currVector3[index - 1];
                c.z = 0;
                return c.magnitude;
            }
            return 0;
        }
    }
    /// <summary>
    /// Surface speed from both spins combined; 3000 rpm forward spin alone on 0.0427 m gives 50 ×
    /// 0.134 ≈ 6.71.
    /// </summary>
    public float currentRotateVelocity
    {
        get
        {
            var yRPS = yRPM / 60;
            var zRPS = zRPM / 60;
            var yCurrentVelocity = yRPS * Mathf.PI * diameter;
            var zCurrentVelocity = zRPS * Mathf.PI * diameter;

            return Mathf.Sqrt(yCurrentVelocity * yCurrentVelocity + zCurrentVelocity * zCurrentVelocity);
        }
    }
    public Vector3 currentRotateVelocityVector
    {
        get
        {
            var yRPS = yRPM / 60;
            var zRPS = zRPM / 60;
            var yCurrentVelocity = yRPS * Mathf.PI * diameter;
            var zCurrentVelocity = zRPS * Mathf.PI * diameter;
            return new Vector3(0, yCurrentVelocity, zCurrentVelocity);
        }
    }
    /// <summary>
    /// Forward spin goes on x and side spin on y; with no spin, normalized gives the zero vector.
    /// </summary>
    public Vector3 currentRotateDirection
    {
        get
        {
            var yRPS = yRPM / 60;
            var zRPS = zRPM / 60;
            var yCurrentVelocity = yRPS * Mathf.PI * diameter;
            var zCurrentVelocity = zRPS * Mathf.PI * diameter;
            return new Vector3(zCurrentVelocity, yCurrentVelocity, 0).normalized;
        }
    }
    public static float magnitude(float speedX, float speedY)
    {
        return Mathf.Sqrt(Mathf.Pow(speedX, 2) + Mathf.Pow(speedY, 2));
    }
    public static float deg2Rad(float degree)
    {
        return degree * Mathf.PI / 180;
    }
    public static float rad2Deg(float rad)
    {
        return rad * 180 / Mathf.PI;
    }




}
