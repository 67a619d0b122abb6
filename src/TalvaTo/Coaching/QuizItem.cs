/*
 * Holds one quiz question, with every text stored per language and picked by CoachTexts.Lang.
 */
namespace TalvaTo.Coaching
{
    public sealed class QuizItem
    {
        public string[] Question;
        public string[][] Choices;
        public int Correct;
        public string[] Explain;
        public string Text(string[] t) { return t[CoachTexts.Lang]; }
    }
}
