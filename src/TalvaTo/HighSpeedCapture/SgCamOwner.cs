using OpenCVForUnity.UnityUtils.Helper;
using UnityEngine;

namespace TalvaTo.HighSpeedCapture
{
    /// <summary>
    /// 카메라 소유권 중재: 고속 촬영이 프리뷰(웹캠 헬퍼)에게 카메라를 양보받고, 끝나면 돌려준다.
    /// 프리뷰 = 장면에 살아 있는(활성) WebCamTextureToMatHelper 들.
    /// </summary>
    public static class SgCamOwner
    {
        static bool s_releaseRequested;

        static WebCamTextureToMatHelper[] Previews() =>
            Object.FindObjectsByType<WebCamTextureToMatHelper>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);

        /// <summary>활성 프리뷰 헬퍼가 하나라도 있는지.</summary>
        public static bool PreviewAlive => Previews().Length > 0;

        /// <summary>양보 요청 뒤 재생 중인 프리뷰가 하나도 없으면 true.</summary>
        public static bool PreviewReleased
        {
            get
            {
                if (!s_releaseRequested) return false;
                foreach (var h in Previews()) if (h.IsPlaying()) return false;
                return true;
            }
        }

        /// <summary>프리뷰에 카메라 양보를 요청한다(재생 중인 헬퍼를 멈춘다).</summary>
        public static void RequestRelease(string tag)
        {
            s_releaseRequested = true;
            foreach (var h in Previews())
                if (h.IsPlaying()) { h.Stop(); Debug.Log(tag + "SgCamOwner: 프리뷰 정지 " + h.gameObject.name); }
        }

        /// <summary>카메라를 프리뷰에 돌려준다(초기화된 헬퍼는 다시 재생, 아니면 초기화).</summary>
        public static void ReturnToPreview(string tag)
        {
            s_releaseRequested = false;
            foreach (var h in Previews())
            {
                if (h.IsInitialized()) h.Play(); else h.Initialize();
                Debug.Log(tag + "SgCamOwner: 프리뷰 재개 " + h.gameObject.name);
            }
        }
    }
}
