/*
 * Links one Slider to a named DNA value on a DNAEditor: OnEnable loads the value into the slider,
 * and SetSliderValue writes it back.
 */
using UnityEngine;
using UnityEngine.UI;
using UMA.CharacterSystem;

public class DNASliderInitializer : MonoBehaviour
{
    public DNAEditor DE;
    public string DNA;
    public Slider Slider;

    void OnEnable()
    {
        float value = DE.GetValue(DNA);
        Slider.value = value;
    }

    public void SetSliderValue()
    {
        DE.ChangeValue(DNA, Slider.value);
    }
}
