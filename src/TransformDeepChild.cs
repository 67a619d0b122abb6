using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Transform.FindDeepChild: finds a descendant by name at any depth, where Transform.Find only
/// looks at direct children (or a path).
/// </summary>
public static class TransformDeepChild
{
    /// <summary>
    /// Breadth first, so the shallowest match wins and children are tried in sibling order.
    /// The transform itself is not a candidate; null when no descendant has that name.
    /// </summary>
    public static Transform FindDeepChild(this Transform parent, string name)
    {
        Queue<Transform> queue = new Queue<Transform>();
        queue.Enqueue(parent);
        while (queue.Count > 0)
        {
            Transform current = queue.Dequeue();
            for (int i = 0; i < current.childCount; i++)
            {
                Transform child = current.GetChild(i);
                if (child.name == name)
                    return child;
                queue.Enqueue(child);
            }
        }
        return null;
    }
}
