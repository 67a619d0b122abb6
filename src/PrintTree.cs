/*
 * Casts a ray along this object's forward direction that only sees colliders on the "TreeLine"
 * layer. When the hit object carries the requested tag, it spawns the given tree prefab at the hit
 * point under the given parent and gives it a random uniform scale. OnDrawGizmos draws the same
 * ray direction in the editor.
 */
using UnityEngine;

public class PrintTree : MonoBehaviour
{
    #region Cached Data

    RaycastHit hitData;
    Ray ray;
    Vector3 tempVector = Vector3.zero;
    GameObject tempTree;
    float tempXScale;
    #endregion

    #region Methods

    private void OnDrawGizmos()
    {
        Gizmos.DrawRay(transform.position, transform.forward * 10000);
    }

    public void TerrainScan(GameObject tree_, Transform treeParents_, string tag_)
    {
        ray = new Ray(transform.position, transform.forward);
        // The mask has only the TreeLine layer bit set, so colliders on every other layer are
        // ignored by the cast.
        int layerMask = (1 << LayerMask.NameToLayer("TreeLine"));


        if (Physics.Raycast(ray, out hitData, 1000.0f, layerMask))
        {
            if (hitData.transform.CompareTag(tag_))
            {
                tempTree = Instantiate(tree_, hitData.point, tree_.transform.rotation, treeParents_);
                tempXScale = tempTree.transform.localScale.x;

                // The factor is 0.5 to 1.5 of the prefab's x scale. For example, x = 2 gives 1 to
                // 3, and that one value goes to all three axes, so the original y and z scales are
                // not used.
                tempXScale *= Random.Range(0.5f, 1.5f);
                tempVector.x = tempXScale;
                tempVector.y = tempXScale;
                tempVector.z = tempXScale;
                tempTree.transform.localScale = tempVector;
            }

        }

    }

    #endregion
}
