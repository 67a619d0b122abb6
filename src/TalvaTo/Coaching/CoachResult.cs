namespace TalvaTo.Coaching
{
    /// <summary>
    /// One shot's coaching result: the seven item grades by fixed slot (head speed, angle gap,
    /// smash, face, path, tempo, distance), the single item picked to coach with its grade and
    /// direction, and the phrase keys and lessons that go with it.
    /// </summary>
    public sealed class CoachResult
    {
        public const int Slots = 7;

        public readonly ItemGrade[] Grades = new ItemGrade[Slots];

        /// <summary>The coached item; None when nothing is coached.</summary>
        public CoachItem  Item;
        public CoachGrade Grade;
        public CoachDir   Dir;

        public int AlarmCount;
        public int BadCount;
        public bool SuggestBeginner;

        /// <summary>Lean phrase keys: what went wrong, how to fix it, a second tip.</summary>
        public string Symptom;
        public string HowToFix;
        public string SecondTip;
        /// <summary>Comma-separated lesson numbers, e.g. "07,08,09".</summary>
        public string Lessons;
        /// <summary>UI key of the lesson hint line under the fix.</summary>
        public string LessonHint;
        /// <summary>Face advice step 1..3 (0 when the face is not coached).</summary>
        public int FaceStep;
        /// <summary>Which rule made the pick (for logs and tests).</summary>
        public string Rule;

        /// <summary>The grade of one item; NoData when that item was not graded.</summary>
        public ItemGrade Get(CoachItem item)
        {
            for (int i = 0; i < Grades.Length; i++)
                if (Grades[i].Item == item) return Grades[i];
            return new ItemGrade { Item = item, Grade = CoachGrade.NoData, Value = float.NaN };
        }
    }
}
