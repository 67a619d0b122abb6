/*
 * Shows exactly one of two UI roots depending on Application.platform: desktop, WebGL and WSA
 * players get standaloneUi, and every other platform gets androidUi. Awake always applies the
 * choice, and OnEnable applies it again when applyOnEnable is set, so re-enabling restores the
 * pairing if something else toggled the roots.
 */
using UnityEngine;

namespace TalvaTo
{
    /// <summary>
    /// 플랫폼에 맞는 UI 변형을 활성화하는 컴포넌트.
    /// PlayMaker FSM 변경 없이 인스펙터에서 변형 GameObject를 직접 할당.
    /// Windows/Mac/Linux/WebGL/WSA 플레이어 → standaloneUi 활성화 / 그 외 → androidUi 활성화.
    /// </summary>
    public class PlatformUiSwitcher : MonoBehaviour
    {
        [Tooltip("Android / iOS 등 모바일에서 활성화될 UI 루트")]
        public GameObject androidUi;

        [Tooltip("Windows / Mac / Linux 등 PC에서 활성화될 UI 루트")]
        public GameObject standaloneUi;

        [Tooltip("Awake 시점이 아닌 OnEnable에서도 다시 적용할지")]
        public bool applyOnEnable = true;

        [Tooltip("Editor에서는 어떤 변형을 활성화할지 (true=Standalone, false=Android)")]
        public bool editorUsesStandalone = false;

        private void Awake()
        {
            // Apply sets both roots explicitly, so running it twice, in Awake and then OnEnable,
            // gives the same result.
            Apply();
        }

        private void OnEnable()
        {
            if (applyOnEnable) Apply();
        }

        public void Apply()
        {
            bool useStandalone = ShouldUseStandalone();

            // The roots are opposites; a missing root is skipped and the other is still set.
            if (androidUi != null) androidUi.SetActive(!useStandalone);
            if (standaloneUi != null) standaloneUi.SetActive(useStandalone);
        }

        private bool ShouldUseStandalone()
        {
            var p = Application.platform;
            switch (p)
            {
                case RuntimePlatform.OSXPlayer:
                case RuntimePlatform.WindowsPlayer:
                case RuntimePlatform.LinuxPlayer:
                case RuntimePlatform.WebGLPlayer:
                case RuntimePlatform.WSAPlayerX86:
                case RuntimePlatform.WSAPlayerX64:
                case RuntimePlatform.WSAPlayerARM:
                    return true;

                // Editor and mobile platforms are not listed, so they land here and show
                // androidUi.
                default:
                    return false;
            }
        }
    }
}
