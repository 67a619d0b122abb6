using UnityEngine;

/// <summary>
/// 홀 프리팹(HOLE1..)에 붙는 홀 정보: 골프장/코스 이름, 파, 홀 안내 문구, 미니맵 좌표.
/// The minimap points (TEE1..3, HOLE, GREEN) are in raw map units; MinimapSetting scales them
/// by its UISize_Cor into minimap UI space. SetHoleInfo reads the names, par and text.
/// </summary>
public class HoleInfo : MonoBehaviour
{
    public string CCName;          // 골프장 이름
    public string courseName;      // 코스 이름
    public string HoleInfoText;    // 홀/파 안내 문구 (ParInfo로 표시)
    public int Par;

    // 티 위치: 1 = 남자 기본, 2 = 남자 어려움 / 여자 기본, 3 = 여자 어려움
    public Vector2 TEE1;
    public Vector2 TEE2;
    public Vector2 TEE3;
    public Vector2 HOLE;
    public Vector2 GREEN;
}
