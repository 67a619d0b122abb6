using System.Collections.Generic;

namespace TalvaTo.ClubFirmware
{
    /// <summary>
    /// 스캔에서 본 기기 주소별 광고 이름 기록. 이름 없는 광고는 이미 아는 이름을 지우지 않는다.
    /// </summary>
    public static class ClubFirmwareStatus
    {
        private static readonly Dictionary<string, string> s_Names = new Dictionary<string, string>();

        public static void NoteName(string address, string name)
        {
            if (string.IsNullOrEmpty(address) || string.IsNullOrEmpty(name))
            {
                return;
            }
            lock (s_Names)
            {
                s_Names[address] = name;
            }
        }
    }
}
