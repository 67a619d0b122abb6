/*
 * Scatters trees over the rectangle between StartPoint and EndPoint in two passes. OnEnable lays a
 * row of Generator objects along x at random spacing and sets the tags and the lake layer. The
 * MakeTreeStart coroutine then steps the row toward negative z, with each generator's first child
 * PrintTree planting on objects tagged "TreeOutside". The first pass destroys the row, shrinks
 * both intervals ninefold, raises the lake and starts a denser second pass on "TreeLine" targets.
 * The second pass lowers the lake and sets the tags and the lake layer to their final values.
 * generatorOBJ, generatePos and both intervals are shared state that the passes change.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

[System.Serializable]
public class TreeGenerator : MonoBehaviour
{
    #region Properties

    #region Cached Data

    public Transform StartPoint;
    public Transform EndPoint;


    public float widthInterval;
    public float heightInterval;

    [SerializeField]
    float width;
    [SerializeField]
    float height;
    Vector3 generatePos;
    List<GameObject> generatorOBJ = new List<GameObject>();


    public GameObject Generator;

    public TreePrefabs TreePrefab;
    public Transform TreeTransform;
    public GameObject RayCover;
    public GameObject Lake;
    public GameObject ObLine;
    public GameObject RoughTerrain;
    float moveLake_ = 10.0f;
    #endregion
    #region Prefabs
    [System.Serializable]
    public class TreePrefabs
    {
        public GameObject[] Tree;
       
    }
    #endregion

    #endregion
    #region Methods

    private void OnEnable()
    {
        width = Mathf.Abs(EndPoint.position.x - StartPoint.position.x);
        height = Mathf.Abs(EndPoint.position.z - StartPoint.position.z);


        generatePos = StartPoint.position;

        // The count is width/widthInterval, but each step is a random 0.5 to 2 times the interval,
        // so the row can overshoot or stop short of EndPoint in x. For example, width 100 and
        // interval 10 give 10 generators.
        for (int i = 0; i < (width / widthInterval); ++i)
        {
            generatorOBJ.Add(Instantiate(Generator, generatePos, Quaternion.identity));
            generatePos.x += Random.Range(widthInterval / 2.0f, widthInterval * 2.0f);

        }
        // PrintTree's ray only sees the TreeLine layer, so the lake must be on it to receive trees
        // during planting.
        Lake.layer = LayerMask.NameToLayer("TreeLine");
        gameObject.tag = "TreeOutside";
        ObLine.tag = "TreeLine";
        StartCoroutine(MakeTreeStart(true, "TreeOutside"));


    }

    IEnumerator MakeTreeStart(bool Makeline_, string tag)
    {
        for (int i = 0;i< height/ heightInterval;++i)
        {
            for (int j = 0;j<generatorOBJ.Count;++j)
            {
                // The integer Random.Range excludes 4, giving indices 0 to 3, so Tree needs at
                // least four prefabs. Each Generator needs a PrintTree on its child 0.
                generatorOBJ[j].transform.GetChild(0).GetComponent<PrintTree>().TerrainScan(TreePrefab.Tree[Random.Range(0, 4)], TreeTransform, tag);
                Vector3 tempPosition = generatorOBJ[j].transform.position;
                tempPosition.z -= Random.Range(heightInterval / 2.0f, heightInterval * 2.0f);
                generatorOBJ[j].transform.position = tempPosition;
            }
            // Yields one frame on rows 0, 50, 100 and so on, spreading the raycasts across frames.
            if (i % 50 == 0)
                yield return null;

        }
        for (int i = 0; i < generatorOBJ.Count; ++i)
            Destroy(generatorOBJ[i]);
        generatorOBJ.Clear();
        RayCover.SetActive(false);
        if (Makeline_)
        {
            generatePos = StartPoint.position;
            // These divisions stay on the component, so a later OnEnable starts from the reduced
            // intervals.
            heightInterval /= 9.0f;
            widthInterval /= 9.0f;

            // Lifts the lake by moveLake_ (10) for the second pass. The else branch lowers it by
            // the same amount.
            Lake.transform.position = new Vector3(Lake.transform.position.x, Lake.transform.position.y + moveLake_, Lake.transform.position.z);

            for (int i = 0; i < (width / widthInterval); ++i)
            {
                generatorOBJ.Add(Instantiate(Generator, generatePos, Quaternion.identity));
               
                generatePos.x += Random.Range(widthInterval / 2.0f, widthInterval * 2.0f);
            }

            // Runs as a new coroutine with Makeline_ false, so that pass ends in the else branch
            // instead of repeating.
            StartCoroutine(MakeTreeStart(false, "TreeLine"));
        }

        else
        {
            Lake.transform.position = new Vector3(Lake.transform.position.x, Lake.transform.position.y - moveLake_, Lake.transform.position.z);   
            gameObject.tag = "Rough";
            ObLine.tag = "O.B";
            Lake.layer = LayerMask.NameToLayer("Ground");

        }



        yield break;
    }

    #endregion
}
