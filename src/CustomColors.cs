using UnityEngine;
using UMA.CharacterSystem;

/// <summary>
/// 아바타 한 명의 눈·피부·머리 색. CustomColorsController 가 같은 r, g, b 를 넘긴다.
/// Values are 0–1 channels; the colour goes to the avatar's shared colour of the same name and is applied at once.
/// </summary>
public class CustomColors : MonoBehaviour
{
    public DynamicCharacterAvatar avatar;

    public Color eyeColor = Color.white;
    public Color skinColor = Color.white;
    public Color hairColor = Color.white;

    void Awake()
    {
        if (avatar == null) avatar = GetComponent<DynamicCharacterAvatar>();
    }

    public void SetEyeColor(float r, float g, float b)
    {
        eyeColor = new Color(r, g, b);
        Apply("Eyes", eyeColor);
    }

    public void SetSkinColor(float r, float g, float b)
    {
        skinColor = new Color(r, g, b);
        Apply("Skin", skinColor);
    }

    public void SetHairColor(float r, float g, float b)
    {
        hairColor = new Color(r, g, b);
        Apply("Hair", hairColor);
    }

    void Apply(string colorName, Color color)
    {
        if (avatar == null) return;
        avatar.SetColor(colorName, color);
        avatar.UpdateColors(true);
    }
}
