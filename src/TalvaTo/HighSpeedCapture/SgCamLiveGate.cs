namespace TalvaTo.HighSpeedCapture
{
    /// <summary>
    /// 라이브 추론 게이트: 고속 촬영/버스트 동안 라이브 MediaPipe 추론을 멈추게 하는 전역 스위치.
    /// 촬영 쪽이 켜고, 저장이 끝나면(또는 파괴 시) 끈다. 라이브 추론 쪽은 매 프레임 이 값을 본다.
    /// </summary>
    public static class SgCamLiveGate
    {
        static volatile bool s_skip;
        public static bool SkipLiveInference
        {
            get => s_skip;
            set => s_skip = value;
        }
    }
}
