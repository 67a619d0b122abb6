/*
 * A serializable record of a player's id, nickname, gender flag, country, region, avatar recipe
 * and level.
 */
using System;
namespace TalvaTo
{
[Serializable]
public class LoginDataClass
{
    public string PlayerId;
    public string PlayerNickname;
    public bool PlayerGender;

    public string PlayerCountry;
    public string PlayerStateOrInter;

    public string PlayerAvatarRecipe;

    public int PlayerLv;
}
}
