/*
 * Sends eye, skin and hair color changes to each CustomColors component in a list. If the list is
 * left empty in the inspector, Start fills it from every CustomColors on this object and its
 * children, so setters called before Start reach nothing.
 */
using System.Collections.Generic;
using UnityEngine;

public class CustomColorsController : MonoBehaviour
{
    public List<CustomColors> ColorizableObjects = new List<CustomColors>();

    private void Start()
    {
        // The list is filled only when empty, so a list assigned in the inspector is kept as it
        // is.
        if (ColorizableObjects.Count == 0)
        {
            ColorizableObjects.AddRange(GetComponentsInChildren<CustomColors>());
        }
    }

    public void SetEyeColor(float r, float g, float b)
    {
        foreach (var co in ColorizableObjects)
        {
            co.SetEyeColor(r, g, b);
        }
    }

    public void SetSkinColor(float r, float g, float b)
    {
        foreach (var co in ColorizableObjects)
        {
            co.SetSkinColor(r, g, b);
        }
    }

    public void SetHairColor(float r, float g, float b)
    {
        foreach (var co in ColorizableObjects)
        {
            co.SetHairColor(r, g, b);
        }
    }
}
