/*
 * Holds one swing's results as strings, with speed and distance unit labels chosen from two flags.
 */
namespace TalvaTo
{
    public class WebSwingDataClass
    {
        /// <summary>
        /// The parameterless constructor leaves every field null.
        /// </summary>
        public WebSwingDataClass() { }
        public WebSwingDataClass(int _Type, bool _Hand, string _gameclub, float _SwingSpeed, float _CurveSpeed,
        float _SwingFaceAngle, float _CurveFaceAngle, float _SwingPathAngle, float _CurvePathAngle,
        float _AttackAngle, float _SmashFactor, bool _SpeedUnit, bool _DistanceUnit)
        {
            // float.ToString() uses the current culture, so 12.5 becomes '12,5' under a culture
            // with a comma decimal separator.
            SwingSpeed = _SwingSpeed.ToString();
            CurveSpeed = _CurveSpeed.ToString();

            SwingFaceAngle = _SwingFaceAngle.ToString();
            CurveFaceAngle = _CurveFaceAngle.ToString();

            SwingPathAngle = _SwingPathAngle.ToString();
            CurvePathAngle = _CurvePathAngle.ToString();

            AttackAngle = _AttackAngle.ToString();
            SmashFactor = _SmashFactor.ToString();

            // A true flag selects the labels 'mi/h' and 'Yds'; false selects 'm/s' and 'M'.
            if (_SpeedUnit)
                SpeedUnit = "mi/h";
            else
                SpeedUnit = "m/s";

            if (_DistanceUnit)
                DistanceUnit = "Yds";
            else
                DistanceUnit = "M";
        }

        public string Distnace;
        public string SwingSpeed;
        public string CurveSpeed;
        public string SwingFaceAngle;
        public string CurveFaceAngle;
        public string SwingPathAngle;
        public string CurvePathAngle;
        public string AttackAngle;
        public string SmashFactor;
        public string SpeedUnit;
        public string DistanceUnit;

    }
}
