/*
 * Immutable contract record whose category, difficulty, rank floor and flags are all computed from
 * Id alone.
 */
namespace Sysavan.Gartatia.Core;

/// <summary>Immutable canonical descriptor for one Path of Doom challenge.</summary>
public sealed class ContractDefinition
{
    public int Id{get;}
    public string Name{get;}
    public string Objective{get;}
    public int Category=>(Id-1)/10;
    /// <summary>
    /// Tested in order: 90 and 100 give 4; 81–89 and 97–99 give 3; 61 and up, or the listed ids,
    /// give 2; other ids above 30 give 0, except 56 and 60, which give 1 with the rest.
    /// </summary>
    public int Difficulty=>Id is 90 or 100?4:Id is >=81 and <=90 or >=97?3:
        Id>=61 || Id is 2 or 5 or 24 or 45 or 48 or 50?2:
        Id>30&&Id!=56&&Id!=60?0:1;
    public Rank MinimumRank=>Difficulty==4?Rank.Diamond:Difficulty==3?Rank.Silver:Difficulty==2?Rank.Iron:Rank.Unranked;
    public bool MultiplayerOnly=>Id>=91;
    public bool Encounter=>Id is 15 or 31 or 32 or 34 or 37 or 38 or 39 or 47 or 50 or 73 or 77 or >=81 and <=90 or 97 or 98 or 99 or 100;

    internal ContractDefinition(int id,string name,string objective){Id=id;Name=name;Objective=objective;}
}
