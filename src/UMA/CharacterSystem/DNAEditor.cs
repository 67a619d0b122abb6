/*
 * Lets other code read and change an avatar's DNA values, saving each change in PlayerPrefs so
 * SetBody can restore five body values later. OnEnable fetches the avatar's DNA dictionary and
 * shows the viewport. ChangeValue, SetBody and GetValue all index that dictionary, so OnEnable or
 * GetDNA must run first.
 */
using UnityEngine;
using System.Collections.Generic;

namespace UMA.CharacterSystem
{
    public class DNAEditor : MonoBehaviour
    {
        string _DNAName;
        UMADnaBase _Owner;

        public DynamicCharacterAvatar _Avatar;
        public GameObject UMA;
        public GameObject viewport;

        float _InitialValue;

        //std DNA
        public Dictionary<string, DnaSetter> dna = null;

        public float height;
        public float muscleUpper;
        public float muscleLower;
        public float weightUpper;
        public float weightLower;
     
        void Start()
        {

        }

        private void OnEnable()
        {
            int i = 0;
            dna = _Avatar.GetDNA();

            foreach (KeyValuePair<string, DnaSetter> de in dna)
            {
                i++;
            }

            viewport.SetActive(true);
        }

        public void GetDNA()
        {
            dna = _Avatar.GetDNA();
        }

        /// <summary>
        /// The body name serves as both the PlayerPrefs key and the DNA key. A name missing from
        /// dna throws KeyNotFoundException after the pref is already saved.
        /// </summary>
        public void ChangeValue(string body, float value)
        {
            PlayerPrefs.SetFloat(body, value); //set this value in playerprefs
            dna[body].Set(value);
            _Avatar.ForceUpdate(true,false,false);
        }

        public void SetBody()
        {
            // Keys never saved fall back to 0.5, so a first run sets all five values to 0.5.
            height = PlayerPrefs.GetFloat("height", 0.5f);
            muscleUpper   = PlayerPrefs.GetFloat("muscleUpper", 0.5f);
            muscleLower = PlayerPrefs.GetFloat("muscleLower", 0.5f);
            weightUpper = PlayerPrefs.GetFloat("weightUpper", 0.5f);
            weightLower = PlayerPrefs.GetFloat("weightLower", 0.5f);

            dna["height"].Set(height);
            dna["muscleUpper"].Set(muscleUpper);
            dna["muscleLower"].Set(muscleLower);
            dna["weightUpper"].Set(weightUpper);
            dna["weightLower"].Set(weightLower);
            _Avatar.ForceUpdate(true, false, false);
        }

        /// <summary>
        /// Returns the live DNA value, not the saved pref.
        /// </summary>
        public float GetValue(string body)
        {
            return(dna[body].Get());
        }
    }
}
