/*
 * Serializable ranking payload: an array of entries, each a name with an integer value.
 */
using System;

[Serializable]
public struct RankingInfo
{
    public rankingList[] Ranking;
}

[Serializable]
public struct rankingList
{
    public string name;
    public int value;
}
