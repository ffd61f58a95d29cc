/*
 * Samples a player body's movement every half second of fixed time and writes a one-line trace to
 * the plugin log whenever the gate returns a reason. It runs only when movement tracing is on, and
 * only on the server or on a client with authority over the body. Each sample feeds speed, sprint,
 * grounding and a traversal-state flag to the gate; the logged line adds stat breakdowns, each
 * state machine's current state and the inventory.
 */
using System;
using System.Text;
using RoR2;
using UnityEngine;

namespace Sysavan.Gartatia.Integration;

/// <summary>
/// Owner-local 2 Hz movement/grab/item trace, logged whenever the sample
/// gate reports a reason. Its running peak tracks horizontal speed between logs.
/// </summary>
public sealed class GartatiaMovementDiagnostics : MonoBehaviour
{
    private CharacterBody body;
    private float nextSample;
    private float peakHorizontal;
    private EntityStateMachine[] machines = Array.Empty<EntityStateMachine>();
    private readonly MovementSampleGate gate = new MovementSampleGate();

    private void Awake()
    {
        if (!GartatiaPlugin.TraceMovementAndGrabs)
        {
            // A disabled component gets no FixedUpdate calls, so nothing is sampled.
            enabled = false;
            return;
        }
        body = GetComponent<CharacterBody>();
        // State machines are captured once here; ones added later are not traced.
        machines = GetComponents<EntityStateMachine>();
    }

    private void FixedUpdate()
    {
        if (!body || !body.isPlayerControlled
            || (!UnityEngine.Networking.NetworkServer.active && !body.hasEffectiveAuthority)
            || !body.characterMotor)
            return;
        float now = Time.fixedTime;
        if (now < nextSample)
            return;
        nextSample = now + 0.5f;
        CharacterMotor motor = body.characterMotor;
        Vector3 velocity = motor.velocity;
        // Horizontal speed ignores y: a velocity of (3, -9, 4) gives 5.
        float horizontal = Mathf.Sqrt(velocity.x * velocity.x + velocity.z * velocity.z);
        peakHorizontal = Mathf.Max(peakHorizontal, horizontal);
        bool traversal = false;
        foreach (var machine in machines)
        {
            // Traversal is true if any machine is in one of the three listed states.
            if (machine && (machine.state is ReaperTravelState || machine.state is DoomPlungeState
                || machine.state is DoomPlungeLandState))
                traversal = true;
        }
        string reason = gate.Observe(
            now,
            body.moveSpeed,
            horizontal,
            body.isSprinting,
            motor.isGrounded,
            traversal);
        // A null reason means this sample is not logged.
        if (reason == null)
            return;
        var text = new StringBuilder(640);
        text.Append("Gartatia movement [").Append(reason).Append("] t=").Append(F(now))
            .Append(" body=").Append(body.netId)
            .Append(" side=").Append(UnityEngine.Networking.NetworkServer.active ? "server" : "client-local")
            .Append(" base=").Append(F(body.baseMoveSpeed))
            .Append(" levelSpeed=").Append(F(body.levelMoveSpeed))
            .Append(" stat=").Append(F(body.moveSpeed))
            .Append(" sprint=").Append(body.isSprinting)
            .Append(" sprintMultiplier=").Append(F(body.sprintingSpeedMultiplier))
            .Append(" horizontal=").Append(F(horizontal)).Append(" peak=").Append(F(peakHorizontal))
            .Append(" vertical=").Append(F(velocity.y))
            .Append(" grounded=").Append(motor.isGrounded)
            .Append(" rootMotion=").Append(F(motor.rootMotion.magnitude))
            .Append(" states=");
        foreach (var machine in machines)
        {
            if (machine)
                text.Append(machine.customName).Append(':').Append(machine.state?.GetType().Name ?? "none").Append(';');
        }
        AppendItems(text, body.inventory);
        GartatiaPlugin.Log(text.ToString());
        // After a log line the peak restarts from the current speed, so the next line reports the
        // highest sampled speed since this one.
        peakHorizontal = horizontal;
    }

    private static void AppendItems(StringBuilder text, Inventory inventory)
    {
        text.Append(" items=");
        if (!inventory)
        {
            text.Append("none");
            return;
        }
        int shown = 0, hidden = 0;
        foreach (var index in inventory.itemAcquisitionOrder)
        {
            int count = inventory.GetItemCountEffective(index);
            if (count <= 0)
                continue;
            // Items past the first 32 shown kinds are only counted: 35 held kinds print 32 entries
            // followed by "+3 more". Names are cut to 48 characters.
            if (shown >= 32)
            {
                hidden++;
                continue;
            }
            var def = ItemCatalog.GetItemDef(index);
            string name = def ? def.name : index.ToString();
            if (name.Length > 48)
                name = name.Substring(0, 48);
            text.Append(name).Append('x').Append(count).Append(';');
            shown++;
        }
        if (shown == 0)
            text.Append("none");
        if (hidden > 0)
            text.Append('+').Append(hidden).Append(" more");
    }

    /// <summary>
    /// Invariant culture keeps '.' as the decimal separator: 7.5 prints as 7.50.
    /// </summary>
    private static string F(float v)
        => v.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
}
