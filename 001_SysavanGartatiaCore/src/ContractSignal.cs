using System;

namespace Sysavan.Gartatia.Core;

/// <summary>One authoritative gameplay event. Consumers copy values rather than retaining Unity objects.</summary>
public sealed class ContractSignal
{
    public ulong Id,Actor,Target,Attack,CreditOwner;
    public ContractSignalKind Kind;
    public ContractFlags Flags;
    public float Time,Delta,Value,Value2,Distance,Height,Health=1;
    public int Count,ItemTier=-1;
    public string Category="",Source="";
    public ContractPoint Position;

    /// <summary>
    /// This is a shallow copy. Numbers are duplicated, while Category and Source share the same
    /// strings.
    /// </summary>
    public ContractSignal Copy()=>(ContractSignal)MemberwiseClone();
    public bool Has(ContractFlags flag)=>(Flags&flag)==flag;
}
