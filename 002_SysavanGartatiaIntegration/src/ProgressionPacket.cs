/*
 * Packs one player's progression into a network message and unpacks it again. From fills it from
 * the runtime's PlayerState. Serialize writes the fields in a fixed order, and Deserialize reads
 * them back in that same order and ends by calling Validate, which throws FormatException on any
 * out-of-range value. The trailing sections (mission ids and titles, the milestone and party
 * block, then CasterBody) are read only while bytes remain, so a shorter message keeps their
 * defaults. HasFreshChant lets world chant labels find the packet whose caster is a given body.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using RoR2;
using Sysavan.Gartatia.Core;
using UnityEngine;
using UnityEngine.Networking;
using HG;
using RoR2.Audio;
using RoR2.Content;
using RoR2.ContentManagement;
using RoR2.Projectile;
using R2API;
using RoR2.Orbs;
using RoR2.Navigation;

namespace Sysavan.Gartatia.Integration;


internal sealed class ProgressionPacket : MessageBase {
    /// <summary>
    /// Holds the run Guid as 32 hex digits ("N" format). Validate requires length 32, and Snapshot
    /// parses it with ParseExact, so the empty default fails both.
    /// </summary>
    internal string Run = "";
    internal uint Master, RunNetwork;
    internal ulong Serial, Revision;
    internal int Bosses;
    internal byte Owned;
    internal uint Awakened;
    /// <summary>
    /// Five fixed slots, index-aligned with Missions and MissionTitles; an empty board slot gives
    /// id 0 and empty strings.
    /// </summary>
    internal readonly ulong[] MissionIds = new ulong[5];
    internal readonly string[] MissionTitles = new[] { "", "", "", "", "" };
    internal string Notice = "";
    internal ulong NoticeSequence;
    internal readonly string[] Missions = new string[5];
    /// <summary>
    /// Seconds left on each of the 20 ability cooldowns, never negative.
    /// </summary>
    internal readonly float[] Cooldowns = new float[20];
    internal ContractBeacon[] Beacons = Array.Empty<ContractBeacon>();
    internal FamiliarMode ShadeMode;
    internal int ShadeRemaining;
    /// <summary>
    /// -2 marks "no vessel rank". It is kept apart from Unranked, which is -1 because SinPower.Step
    /// treats Unranked as ordinal -1.
    /// </summary>
    internal int ShadeRank = -2;
    internal float ShadeElapsed;
    internal Vector3 ShadeOrigin;
    internal uint[] ShadeActors = Array.Empty<uint>();
    internal FamiliarMode ColinMode;
    internal int ColinRemaining, ColinDeployed;
    internal float ColinElapsed;
    internal Vector3 ColinOrigin;
    internal bool Amulet, PhoenixReady;
    internal int Blessings;
    internal FamiliarMode GordonMode;
    internal int GordonRemaining;
    internal int GordonRank = -2;
    internal float GordonElapsed;
    internal Vector3 GordonOrigin;
    internal uint GordonActor;
    internal bool Ranking;
    internal uint Leader;
    internal int Amount, Reserve;
    internal byte Permanent;
    internal byte[] Status = new byte[5];
    /// <summary>
    /// Validate in ReadExtra demands four distinct values, each one of EssenceProgression.Essences.
    /// </summary>
    internal byte[] Order = new[] { (byte)Essence.Dark, (byte)Essence.Blood, (byte)Essence.Sin, (byte)Essence.Doom };
    internal uint[] Invitations = Array.Empty<uint>(), Membership = Array.Empty<uint>();
    /// <summary>
    /// Index-aligned with Invitations. It stays empty when the message carries no ticket section.
    /// </summary>
    internal uint[] InvitationTickets = Array.Empty<uint>();
    internal float ChantReceivedAt;
    internal uint CasterBody;
    /// <summary>
    /// With CasterBody 7 and ChantReceivedAt 8, a call for body 7 at now 10.5 is true (2.5 s), and
    /// at 11.5 it is false (3.5 s). Body id 0 never matches.
    /// </summary>
    internal bool HasFreshChant(uint bodyId, float now)
    {
        return bodyId != 0
            && CasterBody == bodyId
            && now - ChantReceivedAt <= 3f;
    }
    /// <summary>
    /// Rounds the remaining ritual time up and floors it at zero: with RitualSeconds 20 and
    /// ColinElapsed 12.3 it gives 8, and past the end it gives 0.
    /// </summary>
    internal int ColinSecondsLeft => (int)Math.Ceiling(Math.Max(0d, FamiliarBond.RitualSeconds - ColinElapsed));
    /// <summary>
    /// A Run that is not 32 hex digits makes ParseExact throw FormatException, the same exception
    /// type Validate uses.
    /// </summary>
    internal EssenceSnapshot Snapshot()
    { return new EssenceSnapshot(Guid.ParseExact(Run,"N"),Revision,Bosses,(Essence)Owned,Awakened); }
    internal static ProgressionPacket From(GartatiaProgressionRuntime.PlayerState p)
    {
        var snap = p.Progress.Snapshot();
        // Serial pre-increments the runtime's shared SnapshotSequence, so each packet gets a new
        // nonzero number. Beacons lists this player's own beacons first, then other players'
        // shared ones, cut to 16 to fit Validate and the byte count.
        var packet = new ProgressionPacket {
            Master=p.Master.netId.Value,RunNetwork=global::RoR2.Run.instance.netId.Value,Run=snap.RunId.ToString("N"),
            Serial=++GartatiaProgressionRuntime.Instance.SnapshotSequence,
            Revision=snap.Revision,Bosses=snap.BossKills,Owned=(byte)snap.Owned,Awakened=snap.Awakened,
            Notice=p.Notice,
            NoticeSequence=p.NoticeSequence,
            Beacons=p.Contracts.Beacons.Concat(GartatiaProgressionRuntime.Instance.Players.Values.Where(other => !ReferenceEquals(other,p)).SelectMany(other => other.Contracts.Beacons.Where(b => b.Shared))).Take(16).ToArray()
        };
        // Unity's bool test on the body yields 0 when it is missing or destroyed.
        var body = p.Master.GetBody();
        packet.CasterBody = body ? body.netId.Value : 0;
        packet.ChantReceivedAt=Time.unscaledTime;
        packet.ShadeMode=p.Shade.Bond.Mode;
        packet.ShadeRemaining=p.Shade.Bond.Remaining;
        packet.ShadeRank=p.Shade.Bond.VesselRank is null ? -2 : (int)p.Shade.Bond.VesselRank.Value;
        packet.ShadeElapsed=(float)p.Shade.Bond.Elapsed;packet.ShadeOrigin=p.Shade.RitualOrigin;
        // Destroyed actors are dropped before their net ids are taken.
        packet.ShadeActors=p.Shade.Actors.Where(a=>a).Select(a=>a.netId.Value).ToArray();
        packet.ColinMode=p.Colin.Bond.Mode;
        packet.ColinRemaining=p.Colin.Bond.Remaining;
        packet.ColinDeployed=p.Colin.Deployed;
        packet.ColinElapsed=(float)p.Colin.Bond.Elapsed;
        packet.ColinOrigin=p.Colin.Origin;
        packet.GordonMode=p.Gordon.Bond.Mode;
        packet.GordonRemaining=p.Gordon.Bond.Remaining;
        packet.GordonRank=p.Gordon.Bond.VesselRank is null ? -2 : (int)p.Gordon.Bond.VesselRank.Value;
        packet.GordonElapsed=(float)p.Gordon.Bond.Elapsed;
        packet.GordonOrigin=p.Gordon.RitualOrigin;
        // Only the first live Gordon actor is sent, or 0 if there is none.
        var gordon=p.Gordon.Actors.FirstOrDefault(a=>a);
        packet.GordonActor=gordon ? gordon.netId.Value : 0;
        for(var i=0;i<5;i++)
        {
            // Slots past the board's count stay empty.
            var mission=i<p.Board.Slots.Count?p.Board.Slots[i]:null;
            packet.MissionIds[i]=mission?.Id??0;packet.MissionTitles[i]=mission?.Title??"";
            // Line one is an optional "Title: " when DefinitionId is above 0, then the label, then
            // the objective status or "Progress/Goal" (such as "3/5"), then difficulty and, only
            // when no stage is required, remaining seconds rounded up. Line two is the reward;
            // slot 0 also names a banked stone.
            packet.Missions[i]=mission is null ? "" :
                (mission.DefinitionId>0?$"{mission.Title}: ":"")+$"{mission.Label} {(mission.ObjectiveStatus==""?$"{mission.Progress}/{mission.Goal}":mission.ObjectiveStatus)} · {mission.Difficulty}{(mission.RequiredStage>0?"":$" · {Mathf.CeilToInt(mission.Remaining)}s")}\n{mission.Reward.Label}{(i==0&&p.Board.PendingStone!=null?$" · Banked for next stage: {p.Board.PendingStone.Label}":"")}";
        }
        // ReadyAt 12.5 at time 10 gives 2.5; a time already passed gives 0.
        for (var e=0;e<20;e++) packet.Cooldowns[e]=Math.Max(0,p.ReadyAt[e]-Time.time);
        return packet;
    }
    internal void Validate()
    {
        // Each beacon needs a nonzero owner and mission, a finite position, a radius from 0.1 to
        // 500 and a label of at most 120 characters.
        if(Beacons.Length>16 || Beacons.Any(b=>b.Owner==0||b.Mission==0||!ReaperAnchor.Finite(b.Position)||!float.IsFinite(b.Radius)||b.Radius<0.1f||b.Radius>500f||b.Label.Length>120))
            throw new FormatException("Contract marker");
        if(Master==0||RunNetwork==0||Serial==0||Run.Length!=32||Notice.Length>512) throw new FormatException("Snapshot header");
        // With no Blood rank the tier is -1, so every tier-gated Colin mode fails below.
        var tier=Snapshot().Tier(Essence.Blood)??Rank.Unranked;
        // Colin's mode must be defined and not Manifested. Remaining must fit the tier's capacity,
        // and Deployed must lie between 0 and Remaining. Merged modes deploy at most one, and
        // other modes except Swarm deploy none.
        if(!System.Enum.IsDefined(typeof(FamiliarMode),ColinMode)||ColinMode==FamiliarMode.Manifested
            ||ColinRemaining<0||ColinRemaining>FamiliarBond.ColinCapacity(tier)||ColinDeployed<0
            ||ColinDeployed>ColinRemaining
            ||(ColinMode==FamiliarMode.BloodClone&&tier<Rank.Silver)
            ||(ColinMode==FamiliarMode.WormThatWalks&&tier<Rank.Bronze)
            ||(ColinMode==FamiliarMode.ApocalypseBeast&&tier<Rank.Gold)
            ||((FamiliarBond.IsColinMerged(ColinMode)?ColinDeployed>1:ColinMode!=FamiliarMode.Swarm&&ColinDeployed!=0)
            ||!float.IsFinite(ColinElapsed)||ColinElapsed<0f||ColinElapsed>FamiliarBond.RitualSeconds
            ||!ReaperAnchor.Finite(ColinOrigin)))throw new FormatException("Colin snapshot");
        if(Blessings<0) throw new FormatException("Guardian snapshot");
        // Gordon and Shade reject Colin's merged modes and cap Remaining at 42. Shade also allows
        // at most four actor ids, all nonzero and distinct.
        if(!System.Enum.IsDefined(typeof(FamiliarMode),GordonMode)||FamiliarBond.IsColinMerged(GordonMode)
            ||GordonRemaining<0||GordonRemaining>42||GordonRank<-2||GordonRank>(int)Rank.AstralNexus
            ||!ReaperAnchor.Finite(GordonOrigin)
            ||!float.IsFinite(GordonElapsed)||GordonElapsed<0f||GordonElapsed>FamiliarBond.RitualSeconds)throw new FormatException("Gordon snapshot");
        if(!System.Enum.IsDefined(typeof(FamiliarMode),ShadeMode)||FamiliarBond.IsColinMerged(ShadeMode)
            ||ShadeRemaining<0||ShadeRemaining>42||ShadeRank<-2||ShadeRank>(int)Rank.AstralNexus
            ||!ReaperAnchor.Finite(ShadeOrigin)||float.IsNaN(ShadeElapsed)||ShadeElapsed<0f
            ||ShadeElapsed>FamiliarBond.RitualSeconds||ShadeActors.Length>4||ShadeActors.Any(id=>id==0)
            ||ShadeActors.Distinct().Count()!=ShadeActors.Length)throw new FormatException("Familiar snapshot");
        foreach(var m in Missions) if(m.Length>512) throw new FormatException("Mission length");
        // Each cooldown must be a finite value from 0 to 10000 seconds.
        foreach(var c in Cooldowns) if(float.IsNaN(c)||float.IsInfinity(c)||c<0||c>10000) throw new FormatException("Cooldown");
    }
    /// <summary>
    /// The write order here must match Deserialize field for field; any change must be made on both
    /// sides.
    /// </summary>
    public override void Serialize(NetworkWriter w)
    {
        w.Write(Master); w.Write(RunNetwork); w.Write(Run);
        w.Write(Serial);
        w.Write(Revision);w.Write(Bosses);w.Write(Owned);w.Write(Awakened);w.Write(Notice);w.Write(NoticeSequence);
        foreach(var m in Missions) w.Write(m); foreach(var c in Cooldowns) w.Write(c);
        w.Write((byte)ShadeMode);w.Write(ShadeRemaining);w.Write(ShadeRank);w.Write(ShadeElapsed);w.Write(ShadeOrigin);
        w.Write((byte)ShadeActors.Length);foreach(var id in ShadeActors) w.Write(id);
        w.Write((byte)GordonMode);w.Write(GordonRemaining);w.Write(GordonRank);
        w.Write(GordonElapsed);w.Write(GordonOrigin);w.Write(GordonActor);
        // The second bool is always written false and read back and discarded in Deserialize.
        w.Write(Amulet);w.Write(false);w.Write(PhoenixReady);w.Write(Blessings);
        w.Write((byte)ColinMode);w.Write(ColinRemaining);w.Write(ColinDeployed);
        w.Write(ColinElapsed);w.Write(ColinOrigin);
        w.Write((byte)Beacons.Length);
        foreach(var marker in Beacons){w.Write(marker.Owner);w.Write(marker.Mission);w.Write(marker.Target);
            w.Write(marker.Position);w.Write(marker.Radius);w.Write(marker.Label);w.Write(marker.Accept);w.Write(marker.Shared);}
        for(var i=0;i<MissionIds.Length;i++){w.Write(MissionIds[i]);w.Write(MissionTitles[i]);}
        // The extra block and CasterBody come last, so a reader can stop early and keep their
        // defaults.
        WriteExtra(w);
        w.Write(CasterBody);
    }
    /// <summary>
    /// Both counts are checked before their arrays are allocated: at most 4 Shade actors and 16
    /// beacons. Validate runs after every section has been read.
    /// </summary>
    public override void Deserialize(NetworkReader r)
    {
        Master=r.ReadUInt32();RunNetwork=r.ReadUInt32();Run=r.ReadString();
        Serial=r.ReadUInt64();Revision=r.ReadUInt64();Bosses=r.ReadInt32();Owned=r.ReadByte();Awakened=r.ReadUInt32();
        Notice=r.ReadString();NoticeSequence=r.ReadUInt64();
        for(var i=0;i<5;i++) Missions[i]=r.ReadString();
        for(var i=0;i<20;i++) Cooldowns[i]=r.ReadSingle();
        ShadeMode=(FamiliarMode)r.ReadByte();ShadeRemaining=r.ReadInt32();ShadeRank=r.ReadInt32();
        ShadeElapsed=r.ReadSingle();ShadeOrigin=r.ReadVector3();
        var count=r.ReadByte();if(count>4)throw new FormatException("Familiar count");
        ShadeActors=new uint[count];for(var i=0;i<count;i++)ShadeActors[i]=r.ReadUInt32();
        GordonMode=(FamiliarMode)r.ReadByte();GordonRemaining=r.ReadInt32();GordonRank=r.ReadInt32();
        GordonElapsed=r.ReadSingle();GordonOrigin=r.ReadVector3();GordonActor=r.ReadUInt32();
        Amulet=r.ReadBoolean();r.ReadBoolean();PhoenixReady=r.ReadBoolean();Blessings=r.ReadInt32();
        ColinMode=(FamiliarMode)r.ReadByte();ColinRemaining=r.ReadInt32();ColinDeployed=r.ReadInt32();
        ColinElapsed=r.ReadSingle();ColinOrigin=r.ReadVector3();
        var markers=r.ReadByte();if(markers>16)throw new FormatException("Contract markers");
        Beacons=new ContractBeacon[markers];
        for(var i=0;i<markers;i++)Beacons[i]=new(){Owner=r.ReadUInt32(),Mission=r.ReadUInt32(),Target=r.ReadUInt64(),Position=r.ReadVector3(),Radius=r.ReadSingle(),Label=r.ReadString(),Accept=r.ReadBoolean(),Shared=r.ReadBoolean()};
        // Titles longer than 160 characters are rejected as they are read.
        if(r.Position<r.Length)for(var i=0;i<MissionIds.Length;i++){MissionIds[i]=r.ReadUInt64();MissionTitles[i]=r.ReadString();if(MissionTitles[i].Length>160)throw new FormatException("Quest title");}
        if(r.Position<r.Length)ReadExtra(r);
        if(r.Position<r.Length)CasterBody=r.ReadUInt32();
        Validate();
    }
    /// <summary>
    /// Returns 0 when target is not invited or has no ticket at that index.
    /// </summary>
    internal uint InvitationFor(uint target)
    {
        var index=Array.IndexOf(Invitations,target);
        return index<0||index>=InvitationTickets.Length?0u:InvitationTickets[index];
    }
    void WriteExtra(NetworkWriter w)
    { w.Write(Ranking);w.Write(Leader);w.Write(Amount);w.Write(Reserve);w.Write(Permanent);
        foreach(var s in Status) w.Write(s);foreach(var o in Order) w.Write(o);
        // Each id list carries a byte count. Tickets carry none, because the reader sizes them
        // from Invitations.
        foreach(var list in new[]{Invitations,Membership}){w.Write((byte)list.Length);foreach(var id in list) w.Write(id);}
        foreach(var ticket in InvitationTickets)w.Write(ticket);
    }
    void ReadExtra(NetworkReader r)
    { Ranking=r.ReadBoolean();Leader=r.ReadUInt32();Amount=r.ReadInt32();Reserve=r.ReadInt32();Permanent=r.ReadByte();
        // A status above Completed is rejected.
        for(var i=0;i<5;i++){Status[i]=r.ReadByte();if(Status[i]>(byte)TrialStatus.Completed) throw new FormatException("Trial status");}
        for(var i=0;i<4;i++)Order[i]=r.ReadByte();
        // Permanent may be at most 15, and Amount and Reserve may not be negative.
        if(Order.Distinct().Count()!=4||Order.Any(e=>!EssenceProgression.Essences.Contains((Essence)e))||Permanent>15||Amount<0||Reserve<0) throw new FormatException("Milestone state");
        Invitations=Ids(r);Membership=Ids(r);
        // The ticket section is optional. When present it must hold one nonzero ticket per
        // invitation.
        if(r.Position<r.Length)
        {
            InvitationTickets=new uint[Invitations.Length];
            for(var i=0;i<InvitationTickets.Length;i++)
            {
                InvitationTickets[i]=r.ReadUInt32();
                if(InvitationTickets[i]==0)throw new FormatException("Party invitation identity");
            }
        }
    }
    /// <summary>
    /// Reads a byte count, then that many ids, so a list holds at most 255.
    /// </summary>
    static uint[] Ids(NetworkReader r)
    { var value=new uint[r.ReadByte()]; for(var i=0;i<value.Length;i++) value[i]=r.ReadUInt32(); return value; }
}

/// <summary>
/// An immutable arm pose: root and elbow positions plus the grip rotation.
/// </summary>
internal readonly struct CloakArmPose
{
    internal readonly Vector3 Root, Elbow;
    internal readonly Quaternion Grip;
    internal CloakArmPose(Vector3 root,Vector3 elbow,Quaternion grip)
    { Root=root;Elbow=elbow;Grip=grip; }
}
