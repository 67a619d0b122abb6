/*
 * Exchanges golf-match data between two players over Photon custom events. Each Send method packs
 * an object array and raises it under one of the CODE_ constants, and OnEvent on the other client
 * unpacks the same array by position and applies it to avatars, UI and PlayMaker FSMs. A swing
 * travels as sampled roll angles and club-head rotations from SendSwingEvent. OnEvent stores them
 * and sets oppositeMapping, and Update then replays one sample per frame on largeShotAnimator and
 * clubGeometry, firing the Add_Force shot event during the downswing. The invitation handshake
 * events only set confirm or forward to the photon_Manager FSM.
 */
using System.IO;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.UI;
using UMA.CharacterSystem;
using ExitGames.Client.Photon;
using System.Collections.Generic;
using TalvaTo;

public class OnlineManager : MonoBehaviour, IOnEventCallback
{
    /// <summary>
    /// Time step in seconds between swing samples. SendSwingEvent samples ReplayAngles at this
    /// spacing and Update advances the replay clock by it on each replayed frame, so both sides
    /// step through the samples at the same rate.
    /// </summary>
    private const float MAPPING_TIME_UNIT = 0.028f;

    public string oppoAvatarInfo = null;

    public float headSpeed;
    public float pathAngle;
    public float faceAngle;
    public float spinLoft;
    public float smashFactor;
    public float shootDirection;
    public string oppositeClub;
    public Vector3 ballPosition = new Vector3();
    public Quaternion avatarRotation;
    public Quaternion ballRotation;

    public bool hand = true;

    private int mapNo = -1;
    private int nickNo = -1;
    private int len = -1;
    /// <summary>
    /// Pool that getAiNickname draws from; len and nickNo keep the size and position of the last
    /// draw.
    /// </summary>
    private string[] nickArr = { "Nechis", "サスケ", "ナルト", "さくら", "Dave", "Donald", "tRumP", "ObamA", "bUsh", "waNSang", "Lejumon", "Minuk", "Colin", "oXygen", "hydroGen", "maRant", "isaBel", "lembranT", "sHarp", "christine" };

    public PlayMakerFSM Add_Force;
    public PlayMakerFSM Club_Changer;
    public PlayMakerFSM photon_Manager;

    public SwingCurve swingCurve;
    public SwingMapper swingMapper;
    public ClubGeometry clubGeometry;
    public SwingAnimator largeShotAnimator;

    public GameObject leftMessage;
    public GameObject chattingMessagePanel;

    /// <summary>
    /// SendSwingEvent packs speed, path, face, loft, factor and club for the peer, and OnEvent
    /// overwrites all of them from the peer's CODE_SWING payload, so they hold whichever side wrote
    /// last.
    /// </summary>
    public float speed;
    public float path;
    public float face;
    public float loft;
    public float factor;
    public float direction;
    public string club;
    public string avatarInfo;
    public string chattingMessage;

    public GameObject oppoAvatar;
    public GameObject mainAvatar;
    public GameObject golfball;

    public DynamicCharacterAvatar avatar;

    private int index;

    /// <summary>
    /// In OnEvent, a received swing replays at once when isShotFinished is true and isShotRemain is
    /// false; otherwise it is only flagged as pending through isShotRemain. Start sets them to true
    /// and false.
    /// </summary>
    public bool isShotFinished;
    public bool isShotRemain;

    const int CODE_SET_AVATAR = 0;
    const int CODE_SWING = 1;
    const int CODE_INTERRUPT = 2;
    const int CODE_CHATTING = 3;
    const int CODE_BALLPOSITION = 4;
    const int CODE_NICKNAME = 5;
    const int CODE_CONFIRM = 6;          // 초대 받은 쪽 → 초대한 쪽 "확인됨" (불 들어오기 신호)
    const int CODE_ACCEPT = 7;           // 초대 받은 쪽 → 초대한 쪽 "수락" (4의 수락화면 끄기)
    const int CODE_REJECT = 8;           // 초대 받은 쪽 → 초대한 쪽 "거절" (3으로 돌아가기)
    
    public Text debugText;
    public Text nicknameText;
    public Text nicknameText2;
    public Text nicknameText3;

    private bool checkRollZero;
    private bool sendEventStatus;
    /// <summary>
    /// Replay buffers, filled either locally by SendSwingEvent or from a received CODE_SWING
    /// payload; Update reads them with index as its cursor.
    /// </summary>
    private float[] rollAngles;
    private Quaternion[] headPositions;
    private Dictionary<float, Quaternion> angleList = new Dictionary<float, Quaternion>();

    private float time;
    private float topTime;
    private float totalTime;
    private float rollAngle;
    private int frame;

    /// <summary>
    /// Stride sent as the last swing element and stored as frame on the receiver, which reads
    /// headPositions[index * frame]; with 8, replay step 3 uses head rotation 24.
    /// </summary>
    public int IndexUnit = 8;

    const string ONLINE_SHOT_EVENT = "ONLINE / OPPOSITE SHOT";
    const string ONLINE_ACCEPT_EVENT = "ONLINE / ACCEPT";
    const string ONLINE_REJECT_EVENT = "ONLINE / REJECT";

    /// <summary>
    /// Dispatches by event code. Apart from CODE_SWING, payloads are cast straight to their
    /// expected types, so each case relies on the sender using the array layout of the matching
    /// Send method.
    /// </summary>
    public void OnEvent(EventData photonEvent)
    {
        int EventCode = photonEvent.Code;

        switch (EventCode)
        {
            case CODE_SET_AVATAR:
                object[] dataAvatar = (object[])photonEvent.CustomData;

                avatarInfo = (string)dataAvatar[0];
                // Existing slots are cleared first, then the recipe string sent by SendAvatarEvent
                // is loaded onto avatar.
                avatar.ClearSlots();
                avatar.LoadFromRecipeString(avatarInfo);

                break;
            case CODE_SWING:
                object[] data = photonEvent.CustomData as object[];
                // The swing payload is checked element by element against the 14-entry layout
                // built in SendSwingEvent, and a short or mistyped array drops the event before
                // any state changes. Only the club name at element 6 may be null.
                if (data == null || data.Length < 14
                    || !(data[0] is float) || !(data[1] is float) || !(data[2] is float)
                    || !(data[3] is float) || !(data[4] is float) || !(data[5] is float)
                    || (data[6] != null && !(data[6] is string))
                    || !(data[7] is float) || !(data[8] is float)
                    || !(data[9] is float[]) || !(data[10] is Quaternion[])
                    || !(data[11] is Quaternion) || !(data[12] is Quaternion)
                    || !(data[13] is int))
                {
                    break;
                }
                // Positions follow SendSwingEvent's array, so the sender's shootDirection lands in
                // direction here and its IndexUnit lands in frame.
                speed = (float)data[0];
                path = (float)data[1];
                face = (float)data[2];
                loft = (float)data[3];
                factor = (float)data[4];
                direction = (float)data[5];
                club = (string)data[6];
                topTime = (float)data[7];
                totalTime = (float)data[8];
                rollAngles = (float[])data[9];
                headPositions = (Quaternion[])data[10];
                avatarRotation = (Quaternion)data[11];
                ballRotation = (Quaternion)data[12];
                frame = (int)data[13];

                // These rotations are applied immediately, even when the replay itself is only
                // queued.
                oppoAvatar.transform.rotation = avatarRotation;
                golfball.transform.rotation = ballRotation;

                // Both branches rewind the replay cursor and clock, re-arm the one-time shot
                // trigger and send the club name to Club_Changer. Only the first branch starts
                // Update's playback now; the second only sets isShotRemain.
                if (isShotFinished && !isShotRemain)
                {
                    index = 0;
                    time = 0;
                    checkRollZero = false;
                    Club_Changer.SendEvent(club);
                    oppositeMapping = true;
                }
                else
                {
                    index = 0;
                    time = 0;
                    checkRollZero = false;
                    Club_Changer.SendEvent(club);
                    isShotRemain = true;
                }
                break;
            case CODE_BALLPOSITION:
                object[] dataBallposition = (object[])photonEvent.CustomData;
                // Only stores the peer's ball position; nothing here moves the ball.
                ballPosition = (Vector3)dataBallposition[0];
                break;
            case CODE_INTERRUPT:
                leftMessage.SetActive(true);
                break;
            // CODE_CHATTING is raised to all receivers, so the sender's own message also arrives
            // here and opens its panel.
            case CODE_CHATTING:
                object[] dataChat = (object[])photonEvent.CustomData;
                chattingMessage = (string)dataChat[0];
                chattingMessagePanel.SetActive(true);
                break;
            case CODE_NICKNAME:
                object[] dataNick = (object[])photonEvent.CustomData;
                nicknameText.text = (string)dataNick[0];
                nicknameText2.text = (string)dataNick[0];
                nicknameText3.text = (string)dataNick[0];
                // The second element is the sender's hand flag, written to the PlayMaker global
                // Hand2.
                PlayMakerGlobals.Instance.Variables.FindFsmBool("Hand2").Value = (bool)dataNick[1];
                break;
            case CODE_CONFIRM:
                confirm = true;
                break;
            case CODE_ACCEPT:
                photon_Manager.SendEvent(ONLINE_ACCEPT_EVENT);
                break;
            case CODE_REJECT:
                photon_Manager.SendEvent(ONLINE_REJECT_EVENT);
                break;
        }
    }

    /// <summary>
    /// Subscribing on enable and removing on disable ties event delivery to this component being
    /// active; if no networking client exists at that moment, no subscription is made.
    /// </summary>
    public void OnEnable()
    {
        if (PhotonNetwork.NetworkingClient != null)
        {
            PhotonNetwork.NetworkingClient.EventReceived += OnEvent;
        }
    }

    public void OnDisable()
    {
        if (PhotonNetwork.NetworkingClient != null)
        {
            PhotonNetwork.NetworkingClient.EventReceived -= OnEvent;
        }
    }


    /// <summary>
    /// Starts idle, with no replay running and the shot treated as finished with none pending, so
    /// the first received swing plays immediately.
    /// </summary>
    void Start()
    {
        oppositeMapping = false;
        isShotFinished = true;
        isShotRemain = false;
        topTime = 0;
        totalTime = 0;
        sendEventStatus = false;
        ballPosition = new Vector3();
    }

    public bool confirm;

    public bool timeFlag = false;

    public float swingTime;

    void Update()
    {
        // swingTime counts seconds while timeFlag is set; resetSwingTime zeroes it and turns
        // counting on.
        if (timeFlag)
        {
            swingTime += Time.deltaTime;
        }
        if (oppositeMapping)
        {
            // Each call consumes one sample: the roll angle at index and the head rotation at
            // index * frame. Each is read only when its index is in range, so once index passes
            // the end of rollAngles the last roll angle stays in rollAngle.
            if (rollAngles.Length != 0 && headPositions.Length != 0)
            {
                if (index >= 0 && index < rollAngles.Length)
                {
                    rollAngle = rollAngles[index];
                }
                long headIndex = (long)index * frame;
                if (headIndex >= 0 && headIndex < headPositions.Length)
                {
                    clubGeometry.SetOppositeClub(headPositions[headIndex]);
                }
        
                index++;
                time += MAPPING_TIME_UNIT;
                // Negates the angle before it reaches the animator when the local
                // swingCurve.clubHand is false.
                if (!swingCurve.clubHand)
                {
                    rollAngle *= -1;
                }
            }

            // Playback stops once the clock reaches the sender's totalTime, but the current frame
            // is still posed below.
            if (time >= totalTime)
            {
                oppositeMapping = false;
            }

            // Before the sender's topTime the sample drives the upswing pose; from then on it
            // drives the downswing pose.
            if (time < topTime)
            {
                largeShotAnimator.UpSwingPose(rollAngle);
            }
            else
            {
                largeShotAnimator.DownSwingPose(rollAngle);

                // The shot fires once per replay, on the first downswing frame whose roll angle is
                // above -30. For example, downswing samples of -80, -45 and -10 fire on -10.
                // checkRollZero blocks repeats until OnEvent re-arms it.
                if (rollAngle > -30 && !checkRollZero)
                {
                    Add_Force.SendEvent(ONLINE_SHOT_EVENT);
                    checkRollZero = true;
                }
            }
        }
    }

    public bool oppositeMapping;

    /// <summary>
    /// Next(0, 3) yields 0, 1 or 2, and 2 is remapped, so the result is always 0, 1 or 3.
    /// </summary>
    public int getMapNo()
    {
        int temp = new System.Random().Next(0, 3);//0 ~ 2
        if (temp == 2)
        {
            temp = 3; //강남 9홀
        }
        return temp;
    }

    /// <summary>
    /// Picks a uniformly random entry of nickArr, creating a new System.Random on each call.
    /// </summary>
    public string getAiNickname()
    {
        System.Random rand = new System.Random();
        len = nickArr.Length;
        nickNo = rand.Next(len);
        return nickArr[nickNo];
    }
    /// <summary>
    /// Acts only inside a room. It writes a random course number from getMapNo under the course key
    /// and passes the table back through SetCustomProperties to update the room's properties.
    /// </summary>
    public void SetCurrentRoomProperties()
    {
        if (PhotonNetwork.InRoom)
        {
            Room room = PhotonNetwork.CurrentRoom;
            if (room == null)
            {
                return;
            }
            Hashtable CustomProperties = room.CustomProperties;
            CustomProperties["course"] = getMapNo();
            room.SetCustomProperties(CustomProperties);
        }

    }

    public void SetCurrentRoomClosed()
    {
        // With MaxPlayers at 1, the room counts as full for new joins once one player is in;
        // SetCurrentRoomOpen restores two seats. Both methods need a current room.
        PhotonNetwork.CurrentRoom.MaxPlayers = 1;
    }

    public void SetCurrentRoomOpen()
    {
        PhotonNetwork.CurrentRoom.MaxPlayers = 2;
    }

    /// <summary>
    /// Reads the local avatar recipe from avatar.txt under SgPaths.PersistentDataPath and sends it
    /// to the other players, whose OnEvent loads it onto avatar. Any exception, such as a missing
    /// file, is swallowed, so no event goes out.
    /// </summary>
    public void SendAvatarEvent()
    {
        try
        {
            oppoAvatarInfo = File.ReadAllText(SgPaths.PersistentDataPath + "/avatar.txt");

            if (oppoAvatarInfo != null)
            {
                object[] content = new object[] { oppoAvatarInfo };
                RaiseEventOptions raiseEventOptions = new RaiseEventOptions { Receivers = ReceiverGroup.Others };
                SendOptions sendOptions = new SendOptions { Reliability = true };
                PhotonNetwork.RaiseEvent(CODE_SET_AVATAR, content, raiseEventOptions, sendOptions);
            }
        }
        catch (System.Exception)
        {
            //Don't do anything if avatar recipe is not available.
        }
    }

    /// <summary>
    /// Builds the outgoing swing from swingCurve: roll angles sampled on the MAPPING_TIME_UNIT
    /// grid, club-head rotations from AngleList, and the current avatar and ball rotations. loft is
    /// forced to 0 and factor to 1.5 before packing, and index serves as a temporary cursor.
    /// </summary>
    public void SendSwingEvent()
    {
        index = 0;
        loft = 0;
        factor = 1.5f;

        rollAngles = new float[swingCurve.AngleList.Count + 1];
        headPositions = new Quaternion[swingCurve.AngleList.Count + 1];

        // The first AngleList.Count slots start at -1000, so any slot the time sampling below does
        // not reach keeps that value; the final slot starts at 0.
        for(int i = 0; i < swingCurve.AngleList.Count; i++)
        {
            rollAngles[i] = -1000;
        }
        // Takes one sample per step from 0 up to totalTime; for example, a totalTime of 0.1 gives
        // samples at 0, 0.028, 0.056 and 0.084.
        for (float f = 0; f <= swingCurve.totalTime; f += MAPPING_TIME_UNIT)
        {
            rollAngles[index] = swingCurve.ReplayAngles.Evaluate(f);
            index++;
        }

        avatarRotation = mainAvatar.transform.rotation;
        ballRotation = golfball.transform.rotation;

        index = 0;

        angleList = swingCurve.AngleList;

        // Head rotations are copied one per slot in the dictionary's enumeration order, leaving
        // the final slot at its default.
        foreach (KeyValuePair<float, Quaternion> _angle in angleList)
        {
            headPositions[index] = _angle.Value;
            index++;
        }

        // This element order is the layout that OnEvent's CODE_SWING case checks and unpacks by
        // position.
        object[] content = new object[] { speed, path, face, loft, factor, shootDirection, club, swingCurve.topTime, swingCurve.totalTime, rollAngles, headPositions, avatarRotation, ballRotation, IndexUnit };
        RaiseEventOptions raiseEventOptions = new RaiseEventOptions { Receivers = ReceiverGroup.Others };
        SendOptions sendOptions = new SendOptions { Reliability = true };
        PhotonNetwork.RaiseEvent(CODE_SWING, content, raiseEventOptions, sendOptions);
        sendEventStatus = false;
    }

    /// <summary>
    /// Sends ballPosition as a single-element array; the receiver only stores it.
    /// </summary>
    public void SendBallPostionEvent()
    {
        object[] content = new object[] { ballPosition };
        RaiseEventOptions raiseEventOptions = new RaiseEventOptions { Receivers = ReceiverGroup.Others };
        SendOptions sendOptions = new SendOptions { Reliability = true };
        PhotonNetwork.RaiseEvent(CODE_BALLPOSITION, content, raiseEventOptions, sendOptions);
    }

    public void SendChattingEvent(string message)
    {
        object[] content = new object[] { message };
        RaiseEventOptions raiseEventOptions = new RaiseEventOptions { Receivers = ReceiverGroup.All };
        SendOptions sendOptions = new SendOptions { Reliability = true };
        PhotonNetwork.RaiseEvent(CODE_CHATTING, content, raiseEventOptions, sendOptions);
    }

    /// <summary>
    /// Sends an empty payload; the receiver shows leftMessage.
    /// </summary>
    public void SendInterruptEvent()
    {
        object[] content = new object[] { };
        RaiseEventOptions raiseEventOptions = new RaiseEventOptions { Receivers = ReceiverGroup.Others };
        SendOptions sendOptions = new SendOptions { Reliability = true };
        PhotonNetwork.RaiseEvent(CODE_INTERRUPT, content, raiseEventOptions, sendOptions);
    }

    public void SendNicknameEvent(string nickname, bool hand)
    {
        object[] content = new object[] { nickname, hand };
        RaiseEventOptions raiseEventOptions = new RaiseEventOptions { Receivers = ReceiverGroup.Others };
        SendOptions sendOptions = new SendOptions { Reliability = true };
        PhotonNetwork.RaiseEvent(CODE_NICKNAME, content, raiseEventOptions, sendOptions);
    }

    public void resetSwingTime()
    {
        // Starts the swingTime stopwatch from zero; nothing in this class turns timeFlag off
        // again.
        swingTime = 0;
        timeFlag = true;
    }

    // ── 초대 핸드셰이크 (PhotonManager FSM에서 호출)

    /// <summary>초대 받은 쪽 → 초대한 쪽 "방에 들어가서 준비됐어요". (불 들어오기 신호)</summary>
    public void SendConfirmEvent()
    {
        // The receiver sets confirm to true; nothing in this class clears it.
        object[] content = new object[] { };
        RaiseEventOptions raiseEventOptions = new RaiseEventOptions { Receivers = ReceiverGroup.Others };
        SendOptions sendOptions = new SendOptions { Reliability = true };
        PhotonNetwork.RaiseEvent(CODE_CONFIRM, content, raiseEventOptions, sendOptions);
    }

    /// <summary>초대 받은 쪽 → 초대한 쪽 "수락하셨어요". (4단계의 수락화면 끄기)</summary>
    public void AcceptEvent()
    {
        // The receiver forwards ONLINE_ACCEPT_EVENT to its photon_Manager FSM.
        object[] content = new object[] { };
        RaiseEventOptions raiseEventOptions = new RaiseEventOptions { Receivers = ReceiverGroup.Others };
        SendOptions sendOptions = new SendOptions { Reliability = true };
        PhotonNetwork.RaiseEvent(CODE_ACCEPT, content, raiseEventOptions, sendOptions);
    }

    /// <summary>초대 받은 쪽 → 초대한 쪽 "거절하셨어요". (3단계로 돌아가기)</summary>
    public void RejectEvent()
    {
        // The receiver forwards ONLINE_REJECT_EVENT to its photon_Manager FSM.
        object[] content = new object[] { };
        RaiseEventOptions raiseEventOptions = new RaiseEventOptions { Receivers = ReceiverGroup.Others };
        SendOptions sendOptions = new SendOptions { Reliability = true };
        PhotonNetwork.RaiseEvent(CODE_REJECT, content, raiseEventOptions, sendOptions);
    }
}
