/*
 * Sets the alpha of the Image on the parent's second child to 0 when enabled and to 1 when
 * disabled.
 */
using UnityEngine;
using UnityEngine.UI;

public class HeartImageControl : MonoBehaviour
{
    Image image;
    void OnEnable()
    {
        image = transform.parent.GetChild(1).gameObject.GetComponent<Image>();

        Color c = image.color;
        c.a = 0;

        image.color = c;
    }

    void OnDisable()
    {
        image = transform.parent.GetChild(1).gameObject.GetComponent<Image>();

        Color c = image.color;
        c.a = 1;

        image.color = c;
    }
}
