/*
 * Holds one lesson step: its stage, order, kind, view and video clips, plus a swing count that
 * defaults to 3. Explain is true only for a FollowCount step with no view. FullTitle joins the
 * stage name, order and localized title, for example "<stage> 2. <title>".
 */
namespace TalvaTo.Coaching
{
    public sealed class Mission
    {
        public string Id;
        public int    Stage;
        public int    Order;
        public LessonKind Kind;
        public ViewKind  View;
        public VideoClip[] Clips;
        public float  Target;
        public ExplainPic Pic;
        public bool   Anim;
        public int    Swings = 3;

        public Mission(string id, int stage, int order, LessonKind kind, ViewKind view, params VideoClip[] clips)
        { Id = id; Stage = stage; Order = order; Kind = kind; View = view; Clips = clips; }

        public bool Explain { get { return Kind == LessonKind.FollowCount && View == ViewKind.None; } }
        public string Title { get { return CoachTexts.Ui("m_" + Id); } }
        public string FullTitle { get { return CoachTexts.Ui("stage_" + Stage) + " " + Order + ". " + Title; } }
    }
}
