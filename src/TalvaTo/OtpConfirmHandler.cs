/*
 * Shows a QR code for the OTP setup URI that FbManager receives, then checks a typed one-time code
 * through FbManager and reports the result to a PlayMaker FSM. While the component is enabled, a
 * coroutine polls fbManager.otpSetupUri and otpError. It redraws the QR only when the URI changes,
 * and it can start checkPhoneNumberTest itself when no URI has arrived. VerifyCode runs a second
 * coroutine that calls phoneCredential and waits for fbManager.process, then reads otpLoginSuccess
 * and otpError to choose a message and send successEvent or failEvent. The QR texture belongs to
 * this component and is destroyed when it is replaced, disabled or destroyed.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections;

namespace TalvaTo
{
    public class OtpConfirmHandler : MonoBehaviour
    {
        [Header("QR Display")]
        [Tooltip("QR Sprite를 표시할 Image (일반 UI Image, RawImage 아님)")]
        public Image qrImage;

        /// <summary>
        /// Each QR module becomes a qrScale by qrScale block, so a 25-pixel code at 10 is drawn 250
        /// pixels wide before the white margin is added.
        /// </summary>
        [Tooltip("QR 픽셀당 출력 픽셀 수 (8~16 권장, 클수록 선명)")]
        public int qrScale = 10;

        [Header("Auth Code Input")]
        [Tooltip("6자리 인증번호 InputField")]
        public InputField authCodeField;

        [Header("Result Messages")]
        [Tooltip("성공/실패 메시지를 표시할 Text. 'QRCode/Message' 오브젝트 재활용 가능.")]
        public Text messageText;

        [Tooltip("인증번호가 틀렸을 때 표시할 메시지")]
        public string invalidCodeMessage = "인증번호가 올바르지 않습니다.";

        [Tooltip("등록되지 않은 전화번호일 때 표시할 메시지")]
        public string phoneNotRegisteredMessage = "등록되지 않은 전화번호입니다.";

        [Tooltip("네트워크/서버 일반 오류 메시지")]
        public string genericErrorMessage = "인증 실패. 잠시 후 다시 시도해 주세요.";

        [Tooltip("응답 없음(타임아웃) 메시지")]
        public string networkTimeoutMessage = "네트워크 응답이 없습니다. 다시 시도해 주세요.";

        [Tooltip("코드 미입력 시 메시지")]
        public string emptyCodeMessage = "인증번호를 입력해 주세요.";

        [Header("PlayMaker FSM")]
        [Tooltip("결과 이벤트를 보낼 FSM. 비워두면 같은 GameObject의 PlayMakerFSM 자동 사용")]
        public PlayMakerFSM targetFsm;

        [Tooltip("성공 시 송신할 FSM 이벤트 이름")]
        public string successEvent = "TotpSuccess";

        [Tooltip("실패 시 송신할 FSM 이벤트 이름")]
        public string failEvent = "TotpFail";

        [Header("Refs")]
        [Tooltip("FbManager. 비워두면 GameObject.Find로 자동 탐색")]
        public FbManager fbManager;

        [Header("Polling Settings")]
        [Tooltip("URI polling 간격 (초)")]
        public float pollInterval = 0.2f;

        /// <summary>
        /// The timeout is the sum of pollInterval steps, not wall time: at 0.2 and 30 the loop
        /// checks about 150 times, and each wait adds frame overshoot.
        /// </summary>
        [Tooltip("URI polling 최대 시간 (초). 이 시간 내 otpSetupUri 안 들어오면 QR 못 그림.")]
        public float pollTimeout = 30f;

        /// <summary>
        /// Accumulated from Time.deltaTime each frame while CoVerify waits for fbManager.process.
        /// </summary>
        [Tooltip("서버 응답 대기 최대 시간 (초)")]
        public float verifyTimeout = 15f;

        [Header("Auto Setup")]
        [Tooltip("OnEnable 시 otpSetupUri가 비어있으면 자동으로 FbManager.checkPhoneNumberTest(PN)를 호출.\nPhoneLoginTV FSM이 OTP setup을 안 부르는 경우 안전망 역할.")]
        public bool autoCallCheckPhone = true;

        /// <summary>
        /// Sprite and texture are kept together so ClearQr can Destroy the texture the sprite
        /// wraps.
        /// </summary>
        private Sprite currentQrSprite;
        private Texture2D currentQrTexture;
        private Coroutine pollCoroutine;
        /// <summary>
        /// Last URI drawn, compared against each poll so an unchanged URI doesn't regenerate and
        /// destroy the texture every tick.
        /// </summary>
        private string currentDisplayedUri = "";
        /// <summary>
        /// Set for the whole life of CoVerify so repeated VerifyCode calls start no second
        /// verification.
        /// </summary>
        private bool verifying = false;

        private void Awake()
        {
            if (fbManager == null)
            {
                // Found by object name; if it is missing, fbManager stays null, polling stops at
                // once and VerifyCode reports genericErrorMessage.
                var go = GameObject.Find("FbManager");
                if (go != null) fbManager = go.GetComponent<FbManager>();
            }

            if (targetFsm == null)
            {
                // If no FSM is found either, SendFsmEvent does nothing and results are shown only
                // as text.
                targetFsm = GetComponent<PlayMakerFSM>();
            }
        }

        private void OnEnable()
        {
            // 메시지 초기화
            ClearMessage();

            // otpSetupUri polling 시작 (CheckPhoneNumber Cloud Function 응답 대기)
            if (pollCoroutine != null) StopCoroutine(pollCoroutine);
            // The poll restarts on every enable, so its timeout and the auto call to
            // checkPhoneNumberTest apply afresh each time the screen opens.
            pollCoroutine = StartCoroutine(CoPollUriAndUpdateQr());
        }

        private void OnDisable()
        {
            if (pollCoroutine != null)
            {
                StopCoroutine(pollCoroutine);
                pollCoroutine = null;
            }
            ClearQr();
            // The texture was just destroyed, so forgetting the URI lets the next enable redraw
            // even an identical URI.
            currentDisplayedUri = "";
            // Disabling stops any running CoVerify, so the in-flight flag is cleared here.
            verifying = false;
        }

        private void OnDestroy()
        {
            ClearQr();
        }

        private IEnumerator CoPollUriAndUpdateQr()
        {
            if (fbManager == null) yield break;

            // OTP setup이 자동으로 안 왔을 때 (PhoneLoginTV FSM이 OTP URL 받기 실패한 경우 등)
            // FbManager.checkPhoneNumberTest(PN)를 직접 호출하여 otpSetupUri를 채움
            if (autoCallCheckPhone
                && string.IsNullOrEmpty(fbManager.otpSetupUri)
                && !string.IsNullOrEmpty(fbManager.PN)
                && fbManager.process)
            {
                fbManager.checkPhoneNumberTest(fbManager.PN);
            }
            else if (string.IsNullOrEmpty(fbManager.PN))
            {
                SetMessage("폰번호 인증을 먼저 완료해 주세요.");
            }

            float elapsed = 0f;
            bool everShownQr = false;

            // Ends silently at the timeout; whatever QR or message is on screen then stays.
            while (elapsed < pollTimeout)
            {
                // 서버 에러 처리 (otpError 설정됨)
                if (!string.IsNullOrEmpty(fbManager.otpError) && !everShownQr)
                {
                    string err = fbManager.otpError;
                    if (err.Contains("phone_not_registered"))
                        SetMessage(phoneNotRegisteredMessage);
                    else if (err.Contains("setup_otp_failed"))
                        SetMessage("OTP 설정 실패. 다시 시도해 주세요.");
                    else
                        SetMessage(genericErrorMessage);
                }

                string uri = fbManager.otpSetupUri;
                if (!string.IsNullOrEmpty(uri))
                {
                    UpdateQrIfChanged(uri);
                    if (!everShownQr)
                    {
                        // Clears any error or missing-phone message the first time a QR appears,
                        // but not on later URI changes.
                        ClearMessage();
                        everShownQr = true;
                    }
                }
                yield return new WaitForSeconds(pollInterval);
                elapsed += pollInterval;
            }
        }

        private void UpdateQrIfChanged(string uri)
        {
            if (uri == currentDisplayedUri) return;
            currentDisplayedUri = uri;
            ClearQr();

            // Returns null for empty text or an encoder failure, which leaves the image without a
            // sprite after ClearQr.
            currentQrSprite = QrCodeHelper.GenerateQrSprite(uri, qrScale);
            if (currentQrSprite != null)
            {
                currentQrTexture = currentQrSprite.texture;
                if (qrImage != null)
                {
                    qrImage.sprite = currentQrSprite;
                    qrImage.color = Color.white;   // 다른 화면에서 conditional coloring으로 어두워진 색 복원
                    qrImage.preserveAspect = true;  // 비율 유지 + 중앙 정렬
                }
            }
        }

        private void ClearQr()
        {
            if (qrImage != null) qrImage.sprite = null;
            if (currentQrTexture != null)
            {
                Destroy(currentQrTexture);
                currentQrTexture = null;
            }
            currentQrSprite = null;
        }

        // ========== 인증번호 검증 ==========
        public void VerifyCode()
        {
            // Ignores calls while a check is running, for example a second button press during the
            // server wait.
            if (verifying) return;
            StartCoroutine(CoVerify());
        }

        private IEnumerator CoVerify()
        {
            verifying = true;
            // A missing field or null text counts as an empty code; surrounding spaces are trimmed
            // before sending.
            string code = authCodeField != null ? (authCodeField.text ?? "").Trim() : "";

            // Each early exit sends failEvent and clears verifying itself, because yield break
            // skips the reset at the end.
            if (string.IsNullOrEmpty(code))
            {
                SetMessage(emptyCodeMessage);
                SendFsmEvent(failEvent);
                verifying = false;
                yield break;
            }

            if (fbManager == null)
            {
                SetMessage(genericErrorMessage);
                SendFsmEvent(failEvent);
                verifying = false;
                yield break;
            }

            if (string.IsNullOrEmpty(fbManager.PN))
            {
                SetMessage(genericErrorMessage);
                SendFsmEvent(failEvent);
                verifying = false;
                yield break;
            }

            ClearMessage();
            // The result is not returned; it is read back from fbManager.process, otpLoginSuccess
            // and otpError below.
            fbManager.phoneCredential(code);

            // The first check of process happens one frame after phoneCredential is called.
            yield return null;
            float elapsed = 0f;
            // At 60 frames per second with verifyTimeout 15, this waits up to about 900 frames.
            while (!fbManager.process && elapsed < verifyTimeout)
            {
                yield return null;
                elapsed += Time.deltaTime;
            }

            if (!fbManager.process)
            {
                SetMessage(networkTimeoutMessage);
                SendFsmEvent(failEvent);
            }
            else if (fbManager.otpLoginSuccess)
            {
                ClearMessage();
                SendFsmEvent(successEvent);
            }
            else
            {
                string err = fbManager.otpError ?? "";
                // Any error text containing "invalid" counts as a wrong code, so the
                // "invalid_code" test is already covered by the second one.
                if (err.Contains("invalid_code") || err.Contains("invalid"))
                    SetMessage(invalidCodeMessage);
                else if (err.Contains("phone_not_registered"))
                    SetMessage(phoneNotRegisteredMessage);
                else
                    SetMessage(genericErrorMessage);
                SendFsmEvent(failEvent);
            }

            verifying = false;
        }

        private void SetMessage(string msg)
        {
            if (messageText != null) messageText.text = msg;
        }

        private void ClearMessage()
        {
            if (messageText != null) messageText.text = "";
        }

        private void SendFsmEvent(string evtName)
        {
            // An empty event name or a missing FSM turns the call into a no-op instead of an
            // error.
            if (string.IsNullOrEmpty(evtName)) return;
            if (targetFsm == null) return;
            targetFsm.SendEvent(evtName);
        }
    }
}
