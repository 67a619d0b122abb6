/*
 * Enumerates lesson results, and a default value is Skip.
 */
using UnityEngine;
using UnityEngine.UI;

namespace TalvaTo.Coaching
{
    public enum LessonOutcome
    {
        Skip    = 0,
        Success = 1,
        Fail    = 2,
        NoJudge = 3,
    }
}
