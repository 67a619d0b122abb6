using System;
using UnityEngine;

/// <summary>
/// How strict the game is at one difficulty: the driver head speed factor and how far the impact
/// club X angle may stray from the address angle before the shot is refused.
/// </summary>
[Serializable]
public class DifficultyParameter
{
    public string name;
    public float Speed_Parameter = 1f;
    public float impactAngleGapParameter = 10f;

    public DifficultyParameter() { }
    public DifficultyParameter(string name, float speed, float gap)
    {
        this.name = name;
        Speed_Parameter = speed;
        impactAngleGapParameter = gap;
    }
}

/// <summary>
/// Grading thresholds of one difficulty for the coach: a value within Great is graded great,
/// within Good good, within Bad bad, and past Alarm alarming. Angles in degrees, head speed in
/// mph (male/female), distance in yards (male/female).
/// </summary>
[Serializable]
public class AIDecision
{
    public float face_Great, face_Good, face_Bad, face_Alarm;
    public float path_Great, path_Good, path_Bad, path_Alarm;
    public float gap_Great, gap_Good, gap_Bad, gap_Alarm;
    public float smashFactor_Great, smashFactor_Good, smashFactor_Bad, smashFactor_Alarm;
    public float speed_Great_M, speed_Good_M, speed_Bad_M, speed_Alarm;
    public float speed_Great_F, speed_Good_F, speed_Bad_F, speed_Alarm_F;
    public float distance_Great_M, distance_Good_M, distance_Bad_M, distance_Alarm_M;
    public float distance_Great_F, distance_Good_F, distance_Bad_F, distance_Alarm_F;

    /// <summary>
    /// Angle thresholds scaled by tolerance (1 = Intermediate); speed, smash and distance need
    /// less at a looser tolerance.
    /// </summary>
    public static AIDecision Make(float tolerance)
    {
        AIDecision d = new AIDecision();
        d.face_Great = 2f * tolerance; d.face_Good = 4f * tolerance; d.face_Bad = 6f * tolerance; d.face_Alarm = 8f * tolerance;
        d.path_Great = 2f * tolerance; d.path_Good = 4f * tolerance; d.path_Bad = 6f * tolerance; d.path_Alarm = 8f * tolerance;
        d.gap_Great = 2f * tolerance; d.gap_Good = 4f * tolerance; d.gap_Bad = 6f * tolerance; d.gap_Alarm = 8f * tolerance;
        d.smashFactor_Great = 1.45f - 0.05f * (tolerance - 1f); d.smashFactor_Good = 1.40f - 0.05f * (tolerance - 1f);
        d.smashFactor_Bad = 1.30f - 0.05f * (tolerance - 1f); d.smashFactor_Alarm = 1.20f - 0.05f * (tolerance - 1f);
        d.speed_Great_M = 95f / tolerance; d.speed_Good_M = 85f / tolerance; d.speed_Bad_M = 75f / tolerance; d.speed_Alarm = 65f / tolerance;
        d.speed_Great_F = 80f / tolerance; d.speed_Good_F = 70f / tolerance; d.speed_Bad_F = 60f / tolerance; d.speed_Alarm_F = 50f / tolerance;
        d.distance_Great_M = 220f / tolerance; d.distance_Good_M = 190f / tolerance; d.distance_Bad_M = 160f / tolerance; d.distance_Alarm_M = 130f / tolerance;
        d.distance_Great_F = 180f / tolerance; d.distance_Good_F = 150f / tolerance; d.distance_Bad_F = 120f / tolerance; d.distance_Alarm_F = 90f / tolerance;
        return d;
    }
}

/// <summary>
/// The player's difficulty (the "Difficulty" setting: Casual, Intermediate or Pro) and what it
/// means for the swing analysis (CurentDifficulty) and the coach's grading (CurrentDecision).
/// </summary>
public class PlayerInfo : MonoBehaviour
{
    public static PlayerInfo instance;

    public DifficultyParameter Casual = new DifficultyParameter("Casual", 1f, 15f);
    public DifficultyParameter Intermediate = new DifficultyParameter("Intermediate", 1f, 10f);
    public DifficultyParameter Pro = new DifficultyParameter("Pro", 1f, 5f);

    public AIDecision CasualDecision = AIDecision.Make(1.5f);
    public AIDecision IntermediateDecision = AIDecision.Make(1f);
    public AIDecision ProDecision = AIDecision.Make(0.75f);

    void Awake()
    {
        if (instance == null)
            instance = this;
    }

    void OnDestroy()
    {
        if (instance == this)
            instance = null;
    }

    /// <summary>The setting as saved; anything unknown counts as Casual, like SwingRecord does.</summary>
    public string DifficultyName { get { return PlayerPrefs.GetString("Difficulty", "Casual"); } }

    public DifficultyParameter CurentDifficulty
    {
        get
        {
            switch (DifficultyName)
            {
                case "Pro": return Pro;
                case "Intermediate": return Intermediate;
                default: return Casual;
            }
        }
    }

    public AIDecision CurrentDecision
    {
        get
        {
            switch (DifficultyName)
            {
                case "Pro": return ProDecision;
                case "Intermediate": return IntermediateDecision;
                default: return CasualDecision;
            }
        }
    }
}
