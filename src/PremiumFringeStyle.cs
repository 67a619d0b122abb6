using UnityEngine;

// The premium greens' fringe band: one colour, see-through when the colour's alpha is below 1.
public static class PremiumFringeStyle
{
    public static void Apply(MeshRenderer renderer, Color color)
    {
        if (renderer == null) return;
        Material m = renderer.material;
        if (m == null) return;
        if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", color);
        if (m.HasProperty("_Color")) m.SetColor("_Color", color);
        m.color = color;
        if (color.a < 1f)
        {
            // URP Lit transparent surface, alpha blended.
            m.SetFloat("_Surface", 1f);
            m.SetFloat("_Blend", 0f);
            m.SetFloat("_ZWrite", 0f);
            m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            m.renderQueue = 3000;
        }
        else
        {
            m.SetFloat("_Surface", 0f);
            m.SetFloat("_ZWrite", 1f);
            m.DisableKeyword("_SURFACE_TYPE_TRANSPARENT");
            m.renderQueue = -1;
        }
    }
}
