/*
 * Runs a two-page phone login. Page 1 sends the typed number to FbManager.checkPhoneNumberTest and
 * polls until otpSetupUri appears, which shows the page-2 controls. Page 2 sends the typed code to
 * phoneCredential and polls for otpLoginSuccess and login. Each enable clears those FbManager
 * flags and hides page 2 so that results from an earlier attempt don't skip ahead. At most one
 * poller of each kind runs: a new click restarts it, and disabling stops both.
 */
using UnityEngine;
using UnityEngine.UI;

namespace TalvaTo
{
    /// <summary>
    /// Windows용 전화번호 인증 2-페이지 플로우.
    /// 페이지 1: 전화번호 입력 + 인증요청 버튼 → CheckPhoneNumber 호출
    /// 페이지 2: (otpSetupUri 받으면 자동 전환) OTP 앱 등록 안내 + 인증번호 입력 + 확인 버튼
    ///
    /// 버튼 클릭 리스너는 OnEnable/HookButtons 로 자동 연결.
    /// </summary>
    public class PhoneAuthWindowsFlow : MonoBehaviour
    {
        [Header("Page 1 (Phone Input)")]
        public InputField phoneInput;
        public Button requestButton;            // "인증 요청" 버튼

        [Header("Page 2 (OTP Entry)")]
        public InputField otpInput;
        public Button confirmButton;
        [Tooltip("페이지 2에서만 보일 GameObject들 (QR, 안내, 설치 버튼). 초기 비활성 권장.")]
        public GameObject[] page2OnlyObjects;

        /// <summary>
        /// Shared by both pollers; with 0.2 and 30 each checks about 150 times.
        /// </summary>
        [Header("Settings")]
        public float pollInterval = 0.2f;          // 0.2초마다 체크
        public float verifyTimeout = 30f;          // 30초 timeout

        [Header("Refs")]
        [Tooltip("비워두면 GameObject.Find로 자동 탐색")]
        public FbManager fbManager;

        /// <summary>
        /// Kept so a repeat click or disable can stop the running wait; each coroutine nulls its
        /// own field when it ends.
        /// </summary>
        private Coroutine waitForUriCoroutine;
        private Coroutine waitForLoginCoroutine;

        private void Awake()
        {
            if (fbManager == null)
            {
                var go = GameObject.Find("FbManager");
                if (go != null) fbManager = go.GetComponent<FbManager>();
            }
        }

        private void OnEnable()
        {
            // Resetting before hooking also resets FbManager, so a URI left from an earlier visit
            // can't move the new flow straight to page 2.
            ResetToPage1();
            HookButtons(true);
        }

        private void OnDisable()
        {
            HookButtons(false);
            StopAllPollers();
        }

        private void HookButtons(bool hook)
        {
            if (requestButton != null)
            {
                // Always removed first, so hook=true never adds a second listener and hook=false
                // only detaches.
                requestButton.onClick.RemoveListener(OnClickRequest);
                if (hook) requestButton.onClick.AddListener(OnClickRequest);
            }
            if (confirmButton != null)
            {
                confirmButton.onClick.RemoveListener(OnClickConfirm);
                if (hook) confirmButton.onClick.AddListener(OnClickConfirm);
            }
        }

        private void ResetToPage1()
        {
            // Stopped before clearing the flags, so a running poller can't act on the reset
            // values.
            StopAllPollers();
            SetPage2Active(false);
            if (fbManager != null)
            {
                // These FbManager fields are shared state: CoWaitForUri watches otpSetupUri and
                // CoWaitForLogin watches otpLoginSuccess.
                fbManager.otpSetupUri = "";
                fbManager.pnCode = false;
                fbManager.process = false;
                fbManager.otpLoginSuccess = false;
            }
        }

        private void SetPage2Active(bool active)
        {
            if (otpInput != null) otpInput.gameObject.SetActive(active);
            if (confirmButton != null) confirmButton.gameObject.SetActive(active);
            if (page2OnlyObjects != null)
            {
                for (int i = 0; i < page2OnlyObjects.Length; i++)
                {
                    // Null entries in the array are skipped.
                    if (page2OnlyObjects[i] != null) page2OnlyObjects[i].SetActive(active);
                }
            }
        }

        private void StopAllPollers()
        {
            if (waitForUriCoroutine != null)
            {
                StopCoroutine(waitForUriCoroutine);
                waitForUriCoroutine = null;
            }
            if (waitForLoginCoroutine != null)
            {
                StopCoroutine(waitForLoginCoroutine);
                waitForLoginCoroutine = null;
            }
        }

        // ========== 페이지 1: 인증 요청 ==========
        public void OnClickRequest()
        {
            if (fbManager == null || phoneInput == null) return;
            string pn = phoneInput.text;
            // The number is sent untrimmed; only an empty field is rejected, silently.
            if (string.IsNullOrEmpty(pn)) return;

            fbManager.checkPhoneNumberTest(pn);

            // A second click restarts the wait with a fresh timeout instead of running two
            // pollers.
            if (waitForUriCoroutine != null) StopCoroutine(waitForUriCoroutine);
            waitForUriCoroutine = StartCoroutine(CoWaitForUri());
        }

        private System.Collections.IEnumerator CoWaitForUri()
        {
            float elapsed = 0f;
            while (elapsed < verifyTimeout)
            {
                // The first non-empty otpSetupUri shows page 2 and ends the wait; at the timeout
                // page 2 stays hidden.
                if (fbManager != null && !string.IsNullOrEmpty(fbManager.otpSetupUri))
                {
                    // OTP setup URI 도착 → 페이지 2로 전환
                    SetPage2Active(true);
                    waitForUriCoroutine = null;
                    yield break;
                }
                yield return new WaitForSeconds(pollInterval);
                elapsed += pollInterval;
            }
            waitForUriCoroutine = null;
            // timeout: 페이지 1 유지
        }

        // ========== 페이지 2: 인증 확인 ==========
        public void OnClickConfirm()
        {
            if (fbManager == null || otpInput == null) return;
            string code = otpInput.text;
            // An empty code is ignored without any message.
            if (string.IsNullOrEmpty(code)) return;

            fbManager.phoneCredential(code);

            if (waitForLoginCoroutine != null) StopCoroutine(waitForLoginCoroutine);
            waitForLoginCoroutine = StartCoroutine(CoWaitForLogin());
        }

        private System.Collections.IEnumerator CoWaitForLogin()
        {
            float elapsed = 0f;
            while (elapsed < verifyTimeout)
            {
                // Both otpLoginSuccess and login must be true; the poller then just ends and
                // changes no UI.
                if (fbManager != null && fbManager.otpLoginSuccess && fbManager.login)
                {
                    // 로그인 완료
                    waitForLoginCoroutine = null;
                    yield break;
                }
                yield return new WaitForSeconds(pollInterval);
                elapsed += pollInterval;
            }
            waitForLoginCoroutine = null;
        }
    }
}
