/*
 * A network message for one progression request; Serialize and Deserialize must keep the same
 * order: Master, Run, Ability, Kind, Command, Target, ContractOwner.
 */
using System;
using Sysavan.Gartatia.Core;
using UnityEngine.Networking;

namespace Sysavan.Gartatia.Integration {
    internal sealed class ProgressionRequest : MessageBase {
        internal string Run = "";
        internal uint Master, Target, ContractOwner;
        internal byte Ability, Kind, Command;
        public override void Serialize(NetworkWriter w) {
            w.Write(Master); w.Write(Run); w.Write(Ability); w.Write(Kind); w.Write(Command); w.Write(Target); w.Write(ContractOwner);
        }
        public override void Deserialize(NetworkReader r) {
            Master = r.ReadUInt32(); Run = r.ReadString(); Ability = r.ReadByte(); Kind = r.ReadByte(); Command = r.ReadByte(); Target = r.ReadUInt32(); ContractOwner = r.ReadUInt32();
            // Any message whose Run is not exactly 32 characters or whose Kind is above 11 is
            // rejected.
            if (Run.Length != 32 || Kind > 11) throw new FormatException("Run token");
        }
    }
}
