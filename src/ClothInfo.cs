/*
 * Component that only holds a clothing item's name, price, purchase flag and index.
 */
using UnityEngine;
using UnityEngine.UI;

public class ClothInfo : MonoBehaviour
{
    public string clothName;
    public int clothPrice;
    public bool bought;
    public int index;
}
