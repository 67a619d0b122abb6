/*
 * Polls FbManager for otpSetupUri while enabled and draws it as a QR texture on a RawImage,
 * redrawing whenever the URI string changes, until pollTimeout runs out. Button clicks hand that
 * URI, or the app-store address, to Application.OpenURL, and the listeners are bound again on
 * every enable. The texture belongs to this component and is destroyed when it is replaced,
 * disabled or destroyed.
 */
using UnityEngine;
using UnityEngine.UI;

namespace TalvaTo
{
    /// <summary>
    /// OTP 설정 화면 UI 컨트롤러.
    /// FbManager.checkPhoneNumberTest 호출 후 응답받은 otpSetupUri를 QR 코드로 표시.
    /// 사용자는 Android의 Google Authenticator 앱으로 QR 스캔하여 계정 등록.
    /// </summary>
    public class OtpSetupUiController : MonoBehaviour
    {
        [Header("QR Display")]
        [Tooltip("QR 이미지를 표시할 RawImage. 클릭 시 Authenticator도 열림.")]
        public RawImage qrImage;
        [Tooltip("QR 픽셀당 출력 픽셀 수 (8~16 권장)")]
        public int qrScale = 10;

        [Header("Action Texts/Buttons (Optional)")]
        [Tooltip("'Authenticator 열기' 텍스트/버튼. 클릭 시 otpauth:// 실행")]
        public Button openAuthenticatorButton;
        [Tooltip("'앱 설치' 링크 텍스트/버튼. 클릭 시 Play Store 열림")]
        public Button installAuthenticatorButton;

        [Header("Refs")]
        [Tooltip("FbManager. 비워두면 GameObject.Find로 자동 탐색")]
        public FbManager fbManager;

        [Header("Settings")]
        [Tooltip("Polling 간격 (초). otpSetupUri 채워지길 기다림.")]
        public float pollInterval = 0.2f;
        [Tooltip("Polling 최대 시간 (초). 이 시간 지나도 URI 비어있으면 포기.")]
        public float pollTimeout = 30f;

        /// <summary>
        /// Opened only by OnClickInstallAuthenticator.
        /// </summary>
        private const string PLAY_STORE_AUTHENTICATOR = "https://play.google.com/store/apps/details?id=com.google.android.apps.authenticator2";

        private Texture2D currentQrTexture;
        private Coroutine pollCoroutine;
        private string currentDisplayedUri = "";

        private void Awake()
        {
            if (fbManager == null)
            {
                // Found by object name; if it is missing, polling ends at once and the open button
                // falls back to the last drawn URI.
                GameObject go = GameObject.Find("FbManager");
                if (go != null) fbManager = go.GetComponent<FbManager>();
            }
        }

        private void OnEnable()
        {
            // otpSetupUri polling 시작 (CheckPhoneNumber 응답 대기)
            if (pollCoroutine != null) StopCoroutine(pollCoroutine);
            // Restarting on every enable gives each opening of the screen a full pollTimeout.
            pollCoroutine = StartCoroutine(CoWaitForUriThenShowQr());

            if (openAuthenticatorButton != null)
            {
                // Removing before adding keeps repeated enables from stacking duplicate listeners
                // that would open the URI several times per click.
                openAuthenticatorButton.onClick.RemoveListener(OnClickOpenAuthenticator);
                openAuthenticatorButton.onClick.AddListener(OnClickOpenAuthenticator);
            }
            if (installAuthenticatorButton != null)
            {
                installAuthenticatorButton.onClick.RemoveListener(OnClickInstallAuthenticator);
                installAuthenticatorButton.onClick.AddListener(OnClickInstallAuthenticator);
            }
            // qrImage 자체 클릭으로도 Authenticator 열기 (Button이 있다면)
            if (qrImage != null)
            {
                // The QR image is clickable only if a Button sits on the same GameObject.
                Button qrBtn = qrImage.GetComponent<Button>();
                if (qrBtn != null)
                {
                    qrBtn.onClick.RemoveListener(OnClickOpenAuthenticator);
                    qrBtn.onClick.AddListener(OnClickOpenAuthenticator);
                }
            }
        }

        private void OnDisable()
        {
            // polling 중단
            if (pollCoroutine != null)
            {
                StopCoroutine(pollCoroutine);
                pollCoroutine = null;
            }
            ClearQr();
            currentDisplayedUri = "";
        }

        private void OnDestroy()
        {
            ClearQr();
        }

        // ========== URI polling → QR 갱신 ==========
        private System.Collections.IEnumerator CoWaitForUriThenShowQr()
        {
            if (fbManager == null) yield break;

            float elapsed = 0f;
            // With 0.2 and 30, about 150 checks are made; elapsed adds pollInterval, not real
            // time.
            while (elapsed < pollTimeout)
            {
                string uri = fbManager.otpSetupUri;
                if (!string.IsNullOrEmpty(uri))
                {
                    // QR 표시 후에도 polling 유지 - URI 변경 시 다시 그림
                    UpdateQrIfChanged(uri);
                }
                yield return new WaitForSeconds(pollInterval);
                elapsed += pollInterval;
            }
            // polling 종료 — QR 못 만들었으면 그대로 둠
        }

        private void UpdateQrIfChanged(string uri)
        {
            // OnDisable clears currentDisplayedUri with the texture, so re-enabling redraws the
            // same URI.
            if (uri == currentDisplayedUri) return;
            currentDisplayedUri = uri;
            // The old texture is destroyed before a new one is made, so a failed generation leaves
            // the image empty.
            ClearQr();

            currentQrTexture = QrCodeHelper.GenerateQrTexture(uri, qrScale);
            if (currentQrTexture != null && qrImage != null)
            {
                qrImage.texture = currentQrTexture;
                // Restores full white tint so the texture shows in its own colours.
                qrImage.color = Color.white;
            }
        }

        private void ClearQr()
        {
            if (qrImage != null) qrImage.texture = null;
            if (currentQrTexture != null)
            {
                // Runtime textures are not freed until destroyed, so each replaced QR is destroyed
                // here.
                Destroy(currentQrTexture);
                currentQrTexture = null;
            }
        }

        // ========== 버튼 핸들러 ==========
        public void OnClickOpenAuthenticator()
        {
            // The current FbManager URI is preferred; the last drawn URI is used only when there
            // is no FbManager. An empty result opens nothing.
            string uri = fbManager != null ? fbManager.otpSetupUri : currentDisplayedUri;
            if (string.IsNullOrEmpty(uri)) return;

            // Authenticator 미설치 시 Play Store 이동은 사용자가 "앱 설치" 버튼 누르도록
            Application.OpenURL(uri);
        }

        public void OnClickInstallAuthenticator()
        {
            Application.OpenURL(PLAY_STORE_AUTHENTICATOR);
        }
    }
}
