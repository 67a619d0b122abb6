/*
 * Swaps the active golf club when ChangeClub is called. It picks a static Club preset by clubType,
 * pushes its length, weight and attack to the IMU component, and records the type on the player's
 * club. It then replaces the scene club's mesh and materials with the left- or right-handed set.
 * Handedness comes from SwingCurve and the position anchor from SwingMapper's realtime flag, both
 * read from the TalvaToSystem object. It also mirrors this object's sprite and uiName onto the
 * shared club image and label.
 */
using UnityEngine;
using UnityEngine.UI;
using TalvaTo;

public class ClubChange : MonoBehaviour
{
    /// <summary>
    /// These cached references are assigned only when a lookup succeeds, so a later ChangeClub that
    /// finds nothing keeps the value from an earlier call.
    /// </summary>
    private MPU9250 mpu;
    private Image mainImage;
    private Image clubImage;
    private MeshFilter targetMesh;
    private MeshRenderer targetRenderer;


    public MeshFilter ClubMesh;
    public MeshRenderer clubRenderer;

    public MeshFilter ClubLeftMesh;
    public MeshRenderer clubLeftRenderer;

    public GameObject leftSmallPosition;
    public GameObject leftLargePosition;

    public GameObject rightSmallPosition;
    public GameObject rightLargePosition;

    public ClubType clubType;
    public Text targetText;
    public string uiName;


    /// <summary>
    /// This is a serialized default. ChangeClub overwrites it with the inverse of
    /// SwingCurve.clubHand whenever that component is found.
    /// </summary>
    public bool left;

    public void ChangeClub()
    {
        GameObject tmpobj = FindRealScene.FindObjectWithTagToRealScene("IMU");
        if(tmpobj != null)
        {
            mpu = tmpobj.GetComponent<MPU9250>();
        }
        tmpobj = GameObject.Find("ClubImage");
        if(tmpobj != null)
        {
            mainImage = tmpobj.GetComponent<Image>();
        }
        clubImage = this.gameObject.GetComponent<Image>();
 
        // Copying the sprite needs both images. The label falls back to the first Text under the
        // main image only when none was assigned, and that choice sticks for later calls.
        if(mainImage != null)
        {
            if(clubImage != null)
                mainImage.sprite = clubImage.sprite;
            if(targetText == null)
            {
                targetText = mainImage.GetComponentInChildren<Text>();
            }
        }
        Club club = null;
        // Iron9, Gap, Lob and any other type without a case get the Hybrid3 preset through the
        // default branch. Each branch hands back the shared preset, not a copy.
        switch (clubType)
        {
            case ClubType.Driver:
                club = Club.Driver;
                break;
            case ClubType.Wood2:
                club = Club.Wood2;
                break;
            case ClubType.Iron3:
                club = Club.Iron3;
                break;
            case ClubType.Iron4:
                club = Club.Iron4;
                break;
            case ClubType.Pitch:
                club =  Club.PitchingWedge;
                break;
            case ClubType.Sand:
                club = Club.SandWedge;
                break;
            case ClubType.Putter:
                club = Club.Putter;
                break;
            case ClubType.Hybrid3:
                club = Club.Hybrid3;
                break;  
            case ClubType.Iron5:
                club = Club.Iron5;
                break;  
            case ClubType.Iron6:
                club = Club.Iron6;
                break;  
            case ClubType.Iron7:
                club = Club.Iron7;
                break;  
            case ClubType.Iron8:
                club = Club.Iron8;
                break;  
            default:          
                club = Club.Hybrid3;
                break;  
        }
        // For a driver this sends length 114.3, weight 375 and attack 10.5.
        if(mpu != null)
        {
            mpu.clubLength = club.length;
            mpu.clubWeight = club.weight;
            mpu.clubAttackAngle = club.attack;
        }
        
        bool realtime = false;
        tmpobj = FindRealScene.FindObjectToRealScene("TalvaToSystem");
        
        if(tmpobj != null)
        {
            SwingCurve swingCurve = tmpobj.GetComponent<SwingCurve>();
            if(swingCurve != null)
            {
                left = !swingCurve.clubHand;               
            }
            SwingMapper swingMapper = tmpobj.GetComponent<SwingMapper>();
            if(swingMapper != null)
            {
                realtime = swingMapper.realtimeMapping;
            }
        }

        tmpobj = FindRealScene.FindObjectWithTagToRealScene("PlayerClub");
        if(tmpobj != null)
        {
            PlayerClub playerClub = tmpobj.GetComponent<PlayerClub>();
            if(playerClub != null)
            {
                // Only the type is updated. defaultClub's other fields keep their old values.
                playerClub.defaultClub.clubType = club.clubType;
            }
        }

        tmpobj = FindRealScene.FindObjectWithTagToRealScene("Club");
        bool activeState = false;
        if(tmpobj != null)
        {
            // The Club-tagged object must have a child, because GetChild(0) throws when there is
            // none. An inactive child is switched on briefly because GetComponentInChildren skips
            // inactive objects by default, then switched off again so its visible state is
            // unchanged.
            Transform clubChild = tmpobj.transform.GetChild(0);
            if (clubChild != null && !clubChild.gameObject.activeSelf)
            {
                clubChild.gameObject.SetActive(true);
                activeState = true;
            }
            targetMesh = tmpobj.transform.GetComponentInChildren<MeshFilter>();
            targetRenderer = tmpobj.transform.GetComponentInChildren<MeshRenderer>();

            if (activeState)
                clubChild.gameObject.SetActive(false);
        }

        if (left)
        {
            // Assigning sharedMesh and sharedMaterials points the scene club at the same assets as
            // the template renderers, with no per-object copies.
            if (ClubLeftMesh != null && targetMesh != null) 
                targetMesh.sharedMesh = ClubLeftMesh.sharedMesh;
                
            if (clubLeftRenderer != null && targetRenderer != null)
                targetRenderer.sharedMaterials = clubLeftRenderer.sharedMaterials;
            if(tmpobj != null)
            {
                // Realtime mapping uses the small anchor. Otherwise the large anchor is used.
                if(realtime)
                {   
                    SetClubposition(tmpobj, leftSmallPosition);  
                }    
                else
                {
                    SetClubposition(tmpobj, leftLargePosition);
                }
            }
        }
        else
        {
            if (ClubMesh != null && targetMesh != null)
                targetMesh.sharedMesh = ClubMesh.sharedMesh;
            if (clubRenderer != null && targetRenderer != null)
                targetRenderer.sharedMaterials = clubRenderer.sharedMaterials;
  
            if(tmpobj != null)
            {
                if(realtime)
                {
                    SetClubposition(tmpobj, rightSmallPosition);
                }
                else
                {
                    SetClubposition(tmpobj, rightLargePosition);
                }
            }
        }

        if (targetText != null)
        {
            targetText.text = uiName;
        }
    }
    
    /// <summary>
    /// Applies the anchor's local rotation to target's parent and its local position to target's
    /// first child. Target must have both a parent and a child, or the access fails.
    /// </summary>
    void SetClubposition(GameObject target, GameObject value)
    {
        if(value != null && target != null){
            target.transform.parent.localEulerAngles = value.transform.localEulerAngles;
            target.transform.GetChild(0).localPosition = value.transform.localPosition;
        }        
    }
}
