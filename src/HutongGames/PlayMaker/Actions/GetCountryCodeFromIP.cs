/*
 * Looks up the country code for the current public IP through an IP geolocation JSON service and
 * reports the outcome through FSM events. OnEnter starts a coroutine and finishes the action at
 * once. When the response arrives, the coroutine writes the parsed country code and sends the
 * success event, or it sends the failure event on a network error.
 */
using System.Collections;
using UnityEngine.Networking;
using UnityEngine;

namespace HutongGames.PlayMaker.Actions
{
	[ActionCategory(ActionCategory.Logic)]
    [Tooltip("Get country code from IP address. get data from site ip-api.com/json")]
    public class GetCountryCodeFromIP : FsmStateAction
    {
        [Tooltip("Target Countycode to saved.")]
		public FsmString countryCode;
        [Tooltip("Event that if process fail")]
		public FsmEvent failedEvent;
		[Tooltip("Event that if process success")]
		public FsmEvent successEvent;
		
		/// <summary>
		/// Mirrors the service's JSON fields so that JsonUtility can fill them by name. Only
		/// countryCode is read afterwards.
		/// </summary>
		public class GeoData
		{
			public string   city;
			public string   country;
			public string   countryCode;
			public string   isp;
			public float    lat;
			public float    lon;
			public float    org;
			public string   query;
			public string   region;
			public string   regionName;
			public string   status;
			public string   timezone;
			public string   zip;
		}

		public override void Reset()
        {
			countryCode = null;
			failedEvent = null;
			successEvent = null;
        }

		public override void OnEnter()
		{
			StartCoroutine(DoGetCountryCode());
			// The action finishes before the request completes, so the events are sent later, when
			// the coroutine resumes.
			Finish();
		}

		IEnumerator DoGetCountryCode()
		{
			UnityWebRequest someRequest = UnityWebRequest.Get("http://ip-api.com/json");
            yield return someRequest.SendWebRequest();

            // Only a network-level error goes to failedEvent. Any other response is handed to the
            // JSON parser.
            if (someRequest.isNetworkError)
            {
                Fsm.Event(failedEvent);
            }
            else
            {
				GeoData data = JsonUtility.FromJson<GeoData>(someRequest.downloadHandler.text);
				countryCode.Value = data.countryCode;
				Fsm.Event(successEvent);
            }
		}
	}
}
