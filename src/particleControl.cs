/*
 * Drives a ball's flight particles and records each shot's path as a line. particle_start resets
 * the trail and starts the fly and trajectory particles. For a non-putter ball under a parent
 * named GolfBall, it also starts Startset_Line, which samples the ball position into a new
 * LineRenderer every 0.1 s. LateUpdate tracks the farthest horizontal distance from the shot
 * start, and particle_stop ends both that tracking and the sampling loop. The line stays in
 * lineRenderers only for a shot of at least 10 m in a non-zero PlayMaker mode, and
 * Pre_trajectory_on later shows the kept lines.
 */
using System.Collections;
using System.Collections.Generic;
using HutongGames.PlayMaker;
using UnityEngine;

/// <summary>
/// Driving-range ball trail + preview line.
/// </summary>
public class particleControl : MonoBehaviour
{
    public ParticleSystem[] setSeedParticles;
    public ParticleSystem particle_fly;
    public ParticleSystem particle_trajectory;
    public ParticleSystem Pre_particle_trajectory;
    public LineRenderer lineRenderer;

    public List<LineRenderer> lineRenderers = new List<LineRenderer>();

    /// <summary>
    /// Set by particle_stop; Startset_Line checks it once per 0.1 s sample and leaves its loop when
    /// it is true.
    /// </summary>
    private bool stop_line = false;
    public bool first_run = false;

    public Material Empty_mat;
    public Material orange_mat;
    public Material green_mat;

    public string BallDirection = "";
    public MagnusPhysics magnus;
    public MPU9250 imu;
    public TalvaTo.SwingCurve swingCurve;

    // Ball travel for shot selection
    private const float SHORT_LINE_M = 10f;
    // Ball-trail particle size cap.
    private const float TRAJECTORY_MAX_SCREEN = 0.02f;
    private Vector3 _shotStart;
    /// <summary>
    /// Holds the largest horizontal distance reached, not the current one, so a ball rolling back
    /// keeps its peak for ShortShot.
    /// </summary>
    private float _shotTravel;
    private bool _tracking;
    /// <summary>
    /// False while Startset_Line samples; set true at the same point where the line is kept or
    /// destroyed.
    /// </summary>
    public bool EndFlag;

    public void particle_Reset()
    {
        Renderer component7 = particle_trajectory.gameObject.GetComponent<ParticleSystemRenderer>();
        component7.material = Empty_mat;
    }

    public void particle_DrivingRange()
    {
        // Both branches show the preview lines; only a shot of 10 m or more also switches the
        // trail to the orange material.
        if (ShortShot())
        {
            Pre_trajectory_on();
        }
        else
        {
            Renderer component7 = particle_trajectory.gameObject.GetComponent<ParticleSystemRenderer>();
            component7.material = orange_mat;
            Pre_trajectory_on();
        }
    }

    public void particle_stop()
    {
        particle_trajectory.Pause();
        stop_line = true;
        _tracking = false;
        particle_fly.Clear();
        particle_fly.Pause();
    }

    public void particle_reset()
    {
        particle_Reset();
        particle_trajectory.Clear();
        Pre_trajectory_off();
    }

    public void particle_start()
    {
        // The recorded line starts only for a GolfBall child when the IMU is not in putter mode,
        // but the particles play either way.
        if (base.gameObject.transform.parent.name == "GolfBall" && !imu.Putter)
        {
            StartCoroutine(Startset_Line());
        }

        // Ball trail size cap
        particle_trajectory.GetComponent<ParticleSystemRenderer>().maxParticleSize = TRAJECTORY_MAX_SCREEN;
        _shotStart = transform.position;
        _shotTravel = 0f;
        _tracking = true;
        // Sets the trail to Empty_mat, clears old particles and hides the preview lines before the
        // new shot plays.
        particle_reset();
        particle_fly.Play();
        particle_trajectory.Play();
    }

    private bool ShortShot()
    {
        return _shotTravel < SHORT_LINE_M;
    }

    private void LateUpdate()
    {
        if (!_tracking)
        {
            return;
        }
        Vector3 v = transform.position - _shotStart;
        // Zeroing y measures ground distance only, e.g. start (0,0,0) and ball (3,5,4) give 5 m
        // whatever the height.
        v.y = 0f;
        if (v.magnitude > _shotTravel)
        {
            _shotTravel = v.magnitude;
        }
    }

    // ---- Preview line action ----

    public void Pre_trajectory_on()
    {
        // The first call only sets first_run, so no lines are shown on it.
        if (!first_run)
        {
            first_run = true;
        }
        else
        {
            for (int lineRendererNum = 0; lineRendererNum < lineRenderers.Count; lineRendererNum++)
            {
                // The last list entry is skipped, e.g. with three lines only indices 0 and 1 are
                // enabled; an empty or one-entry list enables none.
                if (lineRendererNum == lineRenderers.Count - 1)
                {
                    break;
                }
                lineRenderers[lineRendererNum].enabled = true;
                lineRenderers[lineRendererNum].startWidth = 1f;
                lineRenderers[lineRendererNum].endWidth = 1f;
            }
        }
    }

    public void Pre_trajectory_off()
    {
        for (int lineRendererNum = 0; lineRendererNum < lineRenderers.Count; lineRendererNum++)
        {
            lineRenderers[lineRendererNum].enabled = false;
        }
    }

    public void Pre_trajectory_clear()
    {
        for (int lineRendererNum = 0; lineRendererNum < lineRenderers.Count; lineRendererNum++)
        {
            // Destroys each kept line's GameObject, then empties the list so it holds no destroyed
            // references.
            Destroy(lineRenderers[lineRendererNum].gameObject);
        }
        lineRenderers.Clear();
    }

    private IEnumerator Startset_Line()
    {
        float Pre = 0f;
        float total1 = 0f;
        float total2 = 0f;
        var All = new List<float>();
        var xPosition = new List<float>();
        LineRenderer temp_line = Instantiate(lineRenderer, this.transform);

        // Lines are only retained when mode is non-zero.
        if (PlayMakerGlobals.Instance.Variables.FindFsmInt("mode").Value != 0)
        {
            lineRenderers.Add(temp_line);
        }

        int num = 0;
        stop_line = false;
        lineRenderer.SetPosition(0, transform.position);
        temp_line.gameObject.layer = 5;
        EndFlag = false;

        while (true)
        {
            if (stop_line)
            {
                break;
            }
            // Writes the current position to the last point, then appends a new last point at that
            // same position, so after k samples positionCount is k+1 and the line ends at the
            // ball.
            temp_line.SetPosition(num++, transform.position);
            temp_line.positionCount = num + 1;
            temp_line.SetPosition(num, transform.position);
            if (num != 1)
            {
                All.Add(Pre - transform.position.x);
                xPosition.Add(transform.position.x);
            }
            Pre = transform.position.x;
            yield return new WaitForSeconds(0.1f);
        }

        for (int i = 0; i < (int)((float)(num / 2) * 0.98f); i++)
        {
            total1 += All[i];
        }
        for (int i = (int)((float)(num / 2) * 0.98f); i < num - 1; i++)
        {
            total2 += All[i];
        }

        EndFlag = true;
        int num2 = PlayMakerGlobals.Instance.Variables.FindFsmInt("mode").Value;
        // Short shots lose their line whatever the mode, including removal from the list when it
        // was added.
        if (ShortShot() && temp_line != null)
        {
            lineRenderers.Remove(temp_line);
            Destroy(temp_line.gameObject);
        }
        else if (num2 == 0)
        {
            Destroy(temp_line.gameObject);
            Debug.Log("Destroy !!");
        }
    }
}
