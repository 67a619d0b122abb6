using UnityEngine;
using UnityEngine.UI;

public class CalculateVelocity : MonoBehaviour
{
    // Bool Check
    public bool Passed_A = false;
    public bool Passed_B = false;

    // Timer
    float timer = 0;
    /// <summary>
    /// Both times are read from the same timer, which restarts only after B. The difference is
    /// therefore valid only when A is set again before each B.
    /// </summary>
    float Time_A;
    float Time_B;

    // Position
    Vector3 OldPos;
    Vector3 NewPos;

    // Velocity Var
    Vector3 Velocity;

    // Head
    public Transform Head;

    // Debugger Text
    public Text SpeedText;
    public Text debugtext2;
    public Text debugtext3;
    public Text debugtext4;
    public Text debugtext5;
    public Text debugtext6;
    public Text debugtext7;


    public void Check()
    {
    }

    /// <summary>
    /// The A block runs before the B block. If both flags are set in the same frame, the time
    /// difference is zero and the velocity becomes infinite or NaN.
    /// </summary>
    void Update()
    {
        // Increase Timer
        timer += Time.deltaTime;

        // Check if Passed A
        if (Passed_A)
        {
            // Save Current Position
            OldPos = Head.position;

            // Save Current Time
            Time_A = timer;

            // Debugger text out
            debugtext2.text = Time_A.ToString() + " / " + OldPos.ToString();

            // Reset bool
            Passed_A = false;
        }

        // Check if Passed B
        if (Passed_B)
        {
            // Save Current Position
            NewPos = Head.position;

            // Save Current Time
            Time_B = timer;

            // Debugger text out
            debugtext3.text = Time_B.ToString() + " / " + NewPos.ToString();

            // Calculate Distance
            Vector3 Dist = NewPos - OldPos;

            // Debugger text out
            debugtext4.text = Dist.ToString();

            // Calculate Velocity (Dist / Time)
            Vector3 Velocity = Dist / (Time_B - Time_A);

            float DiffTime = Time_B - Time_A;

            // Debugger text out
            debugtext5.text = DiffTime.ToString();

            // Debugger text out
            debugtext6.text = Velocity.ToString("N5");

            // Scales the speed. For example, a velocity magnitude of 10
            // shows as 0.04.
            float mps = (Velocity.magnitude * 0.0035f);

            debugtext7.text = mps.ToString("N2");

            // Reset bool
            Passed_B = false;

            // Reset timer
            timer = 0;
        }
    }
}
