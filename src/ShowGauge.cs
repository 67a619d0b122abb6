/*
 * While go is set, fills image by head speed as a share of the top speed seen, first rising with
 * playback and then draining; in again mode, power instead rises and falls at a fixed rate.
 */
using TalvaTo;
using UnityEngine;
using UnityEngine.UI;

public class ShowGauge : MonoBehaviour {
	public bool go = false;
	bool back = false;
	bool again = false;

	public SwingCurve curve;

	public Image image;
	public Image power;

	public GetAnimatorTime getanimatortime;

	public float topTime;
	public float attacktime;
	public float totalTime;
	public float time = 2f;
	public float shock;

	public float maxSpeed = 1000;

	public bool Again { set { if (image != null) { image.fillAmount = 0; }if (power != null) { power.fillAmount = 0;} back = false; again = value; } }
	private void Update() {
		float totalTime = 1;
		float remainTime = 1;

		if (go) {
			if (getanimatortime != null) {
				// The local totalTime shadows the field and holds the share of topTime played so
				// far.
				totalTime = getanimatortime.playbackTime / topTime;
				remainTime = (getanimatortime.playbackTime - topTime) / (attacktime - topTime);
				if (remainTime < 0) { remainTime = 0; }
			}

			if(curve != null) {
				// A zero speed counts as maxSpeed, and faster readings raise maxSpeed, so
				// speedRate stays at most 1; for example, 500 of 1000 gives 0.5.
				float recordSpeed = curve.headSpeed; if (recordSpeed == 0) { recordSpeed = maxSpeed; }
				if(maxSpeed < recordSpeed) { maxSpeed = recordSpeed; }
				float speedRate = recordSpeed / maxSpeed;

				if (!again) {
					if (image != null) {
						if (!back) {
							if (this.totalTime < getanimatortime.playbackTime) { image.fillAmount = 0; return; }
							image.fillAmount = speedRate * totalTime;

							if (speedRate <= image.fillAmount) { back = true; return; }
						} else {
							// Drains linearly from speedRate at topTime to empty at attacktime.
							image.fillAmount = speedRate - speedRate * remainTime;
						}
					}

				}
				else {
					if (power != null) {
						if (!back) {
							power.fillAmount += (time * Time.deltaTime);
							// Power peaks at half of speedRate.
							if (speedRate / 2 < power.fillAmount) {
								back = true;
								return;
							}
						} else {
							// Once power is empty, all flags are cleared, which stops the gauge.
							if (power.fillAmount - (time * Time.deltaTime) < 0) { power.fillAmount = 0; back = false; again = false; go = false; return; }
							power.fillAmount -= (time * Time.deltaTime);
						}
					}
				}
			}
		}
		else {
			if (image != null) { image.fillAmount = 0; }
			if (power != null) { power.fillAmount = 0; }
			back = false; again = false;
		}

	}
}
