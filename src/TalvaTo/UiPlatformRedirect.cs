using UnityEngine;

namespace TalvaTo
{
    /// <summary>
    /// PlayMaker FSM 변경 없이 UI 트리거 시 플랫폼별 UI를 삽입하는 컴포넌트.
    /// 같은 부모 계층에 두 variant(Android/Standalone)가 있을 때,
    /// 한쪽이 활성화되려 할 때 대신 다른 쪽을 활성화하고 자기 자신은 비활성화.
    /// </summary>
    public class UiPlatformRedirect : MonoBehaviour
    {
        [Tooltip("Editor에서 redirect 활성화 (true=Editor도 standalone으로 분기, false=Editor에서는 원본 유지)")]
        public bool editorUsesStandalone = true;

        [Tooltip("이 GameObject가 활성화될 때 대신 활성화할 standalone variant")]
        public GameObject standaloneAlternative;

        /// <summary>
        /// When a standalone player enables this object, the standalone variant is shown instead
        /// and this object turns itself off.
        /// </summary>
        private void OnEnable()
        {
            if (!ShouldRedirect()) return;
            if (standaloneAlternative == null) return;

            // Only activated if inactive, so OnEnable handlers on an already active alternative
            // are not run again.
            if (!standaloneAlternative.activeSelf) standaloneAlternative.SetActive(true);
            gameObject.SetActive(false);
        }

        private bool ShouldRedirect()
        {
            // Unlike PlatformUiSwitcher, WebGL is not listed here, so WebGL keeps the original UI.
            var p = Application.platform;
            switch (p)
            {
                case RuntimePlatform.OSXPlayer:
                case RuntimePlatform.WindowsPlayer:
                case RuntimePlatform.LinuxPlayer:
                case RuntimePlatform.WSAPlayerX86:
                case RuntimePlatform.WSAPlayerX64:
                case RuntimePlatform.WSAPlayerARM:
                    return true;

                default:
                    return false;
            }
        }
    }
}
