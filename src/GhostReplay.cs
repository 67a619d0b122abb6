/*
 * Moves a ghost club from a start pose to an end pose over a fixed 1.5 seconds. A caller fills
 * Pos_Before, Pos_After, Rot_Before and Rot_After, then calls ReplayStart, which copies the live
 * club's local rotation onto the ghost and starts the coroutine. When the coroutine ends, all four
 * pose fields are zeroed, so they must be set again before each replay.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using System;
using TalvaTo;

public class GhostReplay : MonoBehaviour
{
    [Header("- Object Setting")]

    public ClubGeometry clubGeometry;

    public Transform GhostClub;

    public Transform GhostClubPosition;

    public Transform ClubTransform;

    public PlayMakerFSM GhostFSM;

    [HideInInspector]
    public bool ghost;

    [HideInInspector]
    public Vector3 Pos_Before;
    [HideInInspector]
    public Vector3 Pos_After;
    [HideInInspector]
    public Quaternion Rot_Before;
    [HideInInspector]
    public Quaternion Rot_After;
    [HideInInspector]
    public Quaternion ClubRotation;

    private Vector3 Temp_Club_pos = new Vector3(0, 0, 0);
    private Quaternion Temp_Club_Rot = new Quaternion(0, 0, 0, 1);

    [HideInInspector]
    public float Ghost_Duration = 0f;


    public SwingAnimator _SwingAnimator;



    private static string idle_start_name = "idle_start";
    private static string idle_reset_name = "idle_reset";
    private static string idle_Trigger_name = "Trigger";

    public bool ghost1_activate = false;
    public bool ghost2_activate = false;
    public bool pass_ghost1 = false;
    public bool pass_ghost2 = false;

    public void ReplayStart()
    {
        GhostClub.localRotation = clubGeometry.clubObj.localRotation;
        StartCoroutine(Replay(1.5f)); //hitDurationSec

    }
    IEnumerator Replay(float duration)
    {
        // Each frame closes the fraction deltaTime/remaining of the remaining gap and then stores
        // the new pose as the start. The gap therefore stays proportional to the time left, and
        // the motion is linear: with 0.5 s frames, t is 1/3, then 1/2, then 1.
        while (duration > 0f)
        {
            GhostClubPosition.position = Vector3.Lerp(Pos_Before, Pos_After, Time.deltaTime / duration);
            GhostClubPosition.rotation = Quaternion.Slerp(Rot_Before, Rot_After, Time.deltaTime / duration);
            Pos_Before = GhostClubPosition.position;
            Rot_Before = GhostClubPosition.rotation;
            duration -= Time.deltaTime;
            yield return null;
        }
        Rot_Before = Quaternion.identity;
        Pos_Before.x = 0f;
        Pos_Before.y = 0f;
        Pos_Before.z = 0f;
        Rot_After = Quaternion.identity;
        Pos_After.x = 0f;
        Pos_After.y = 0f;
        Pos_After.z = 0f;
    }
}
