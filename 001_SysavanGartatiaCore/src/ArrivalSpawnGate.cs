/*
 * Lets the host create the arrival at most once per gate instance. The players are reread on each
 * call and must evaluate as Eligible, and a successful createOnValidGround sets a flag that blocks
 * every later call.
 */
namespace Sysavan.Gartatia.Core;
using System;
using System.Collections.Generic;
public sealed class ArrivalSpawnGate {
    private bool reserved;
    private bool spawnedThisStage;
    /// <summary>
    /// reserved rejects calls made from inside the callbacks, and the finally block clears it even
    /// when a callback throws.
    /// </summary>
    public bool TryCreate(bool isHost,Func<IEnumerable<PlayerUnlockStatus>> readCurrentPlayers,Func<bool> createOnValidGround){if(readCurrentPlayers==null)throw new ArgumentNullException(nameof(readCurrentPlayers));if(createOnValidGround==null)throw new ArgumentNullException(nameof(createOnValidGround));if(!isHost||reserved||spawnedThisStage)return false;reserved=true;try{if(ArrivalEligibility.Evaluate(true,readCurrentPlayers())!=ArrivalDecision.Eligible)return false;var created=createOnValidGround();if(created)spawnedThisStage=true;return created;}finally{reserved=false;}}
}
