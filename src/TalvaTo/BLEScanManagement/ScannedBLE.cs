using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TalvaTo.BLEScanManagement
{
    /// <summary>
    /// 스캔 목록의 한 줄 (CentralPeripheralButtonPrefab 에 붙는다).
    /// BLEScanner 가 이름/주소를 채우고, 줄을 누르면(Onclick) 선택 색으로 바뀌고 그 기기에 연결한다.
    /// 연결이 끝나면 BLEScanner.OnConnect 가 불린다.
    /// </summary>
    public class ScannedBLE : MonoBehaviour
    {
        public Text TextName;
        public Text TextAddress;

        public string bluetoothName;
        public string bluetoothAddress;

        public BLEScanner scanner;

        public Color SelectedColor = new Color(1f, 0.5f, 0f, 1f);

        void Awake()
        {
            Button button = GetComponent<Button>();
            if (button != null)
            {
                button.onClick.AddListener(Onclick);
            }
        }

        public void Onclick()
        {
            // 선택된 줄 표시
            if (TextName != null)
            {
                TextName.color = SelectedColor;
            }

            BLEManager ble = BLEManager.instance;
            if (ble == null || string.IsNullOrEmpty(bluetoothAddress))
            {
                return;
            }
            // 이미 이 기기에 연결(또는 연결 중)이면 다시 붙지 않는다
            if ((ble.Connected || ble.IsWinConnecting) && ble.DeviceAddress == bluetoothAddress)
            {
                return;
            }

            string address = bluetoothAddress;
            UnityEvent finishEvent = new UnityEvent();
            if (scanner != null)
            {
                address = scanner.ResolveWindowsConnectAddress(bluetoothName, bluetoothAddress);
                finishEvent.AddListener(scanner.OnConnect);
                if (scanner.ConnectBlock != null)
                {
                    scanner.ConnectBlock_on();
                }
            }
            ble.StartConnect(finishEvent, bluetoothName, address);
        }
    }
}
