/*
 * Drives CloakMotion, a cloth bound to a 19-joint pose, through rest, translation, running and
 * refused input. The fixture builds two faces of 65 by 19 vertices, with the second 0.01 further
 * back. It also builds 63 nodes in 9 chains of 7 and four binding slots per vertex, of which only
 * the first carries weight. Step reports whether a frame was accepted, and ResetCount counts snaps
 * back to the bound pose.
 */
using System;
using System.Linq;
using System.Numerics;
using Sysavan.Gartatia.Core;
using Xunit;

namespace Sysavan.Gartatia.Tests;

public class CloakTests
{
    // A plain cloak hanging behind an upright body: 9 chains of 7 links; each vertex bound to its nearest node.
    static readonly Vector3[] Rest = Enumerable.Range(0, 2470).Select(i => new Vector3(-0.3f + 0.6f * (i % 65) / 64, 1.45f - 0.05f * (i % 1235 / 65), i < 1235 ? -0.2f : -0.19f)).ToArray();
    static readonly Vector3[] Pose = new (float, float, float)[] { (0, 1.5f, 0), (0, 1.6f, 0), (0, 0.9f, 0), (0, 1.3f, 0), (0, 1.7f, 0), (-0.2f, 1.45f, 0), (-0.45f, 1.2f, 0), (-0.5f, 0.95f, 0), (0.2f, 1.45f, 0), (0.45f, 1.2f, 0), (0.5f, 0.95f, 0),
        (-0.1f, 0.9f, 0), (-0.1f, 0.5f, 0), (-0.1f, 0.1f, 0), (-0.1f, 0, 0.15f), (0.1f, 0.9f, 0), (0.1f, 0.5f, 0), (0.1f, 0.1f, 0), (0.1f, 0, 0.15f) }.Select(p => new Vector3(p.Item1, p.Item2, p.Item3)).ToArray();
    /// <summary>
    /// Slot j % 4 == 0 binds vertex j / 4 to a chain from its column (column / 8, rounded) and a
    /// link from its row (row / 3, rounded). For example, vertex 130 is column 0, row 2, so it
    /// binds to node 0 * 7 + 1 = 1.
    /// </summary>
    static CloakMotion Cloak(float weight = 1) => new(Rest, Enumerable.Range(0, 63).Select(n => new Vector3(-0.3f + 0.075f * (n / 7), 1.45f - 0.15f * (n % 7), -0.2f)).ToArray(),
        Enumerable.Range(0, 9880).Select(j => j % 4 != 0 ? 0 : (int)Math.Round(j / 4 % 65 / 8.0) * 7 + (int)Math.Round(j / 4 % 1235 / 65 / 3.0)).ToArray(),
        Enumerable.Range(0, 9880).Select(j => j % 4 == 0 ? weight : 0).ToArray(), Array.Empty<int>(), new Vector3(0, 1.45f, 0));
    static Vector3[] Moved(Vector3 by) => Pose.Select(p => p + by).ToArray();
    static bool Step(CloakMotion c, Vector3[] pose, float dt = 0.05f, Vector3 velocity = default, float yaw = 0) => c.Step(dt, pose, Quaternion.Identity, velocity, yaw, 0);
    /// <summary>
    /// Largest distance of the first count vertices from their rest positions shifted by offset.
    /// </summary>
    static float Gap(CloakMotion c, Vector3 offset, int count = 2470) => c.Vertices.Take(count).Select((v, i) => Vector3.Distance(v, Rest[i] + offset)).Max();

    [Fact]
    public void Job_C11_CloakHangsAtRestFollowsTheBodyAndTrailsWhenRunning()
    {
        var c = Cloak();
        Assert.True(Step(c, Pose));
        Assert.True(Gap(c, Vector3.Zero) < 1e-4f);
        var by = new Vector3(1, 0, 0.5f);
        Step(c, Moved(by));
        // One step is enough for the top row, the first 65 vertices, to follow the body; the rest
        // settles over the next 100 steps.
        Assert.True(Gap(c, by, 65) < 1e-4f);
        for (var i = 0; i < 100; i++) Step(c, Moved(by));
        Assert.True(Gap(c, by) < 1e-3f);
        for (var i = 0; i < 40; i++) Step(c, Moved(by), velocity: new Vector3(0, 0, 10));
        var hem = c.Vertices.Skip(18 * 65).Take(65);
        // Running at 10 along Z raises the lowest row more than 0.2 above its rest height and
        // leaves it more than 0.4 behind the moved body.
        Assert.True(hem.Average(v => v.Y) > Rest[18 * 65].Y + 0.2f && hem.Average(v => v.Z) < by.Z - 0.4f);
        // Only the first accepted Step reset; moving the body by (1, 0, 0.5) did not cause
        // another.
        Assert.Equal(1, c.ResetCount);
    }

    [Fact]
    public void Step_RefusesBadInputAndResetsOnLargeStepsOrTurns()
    {
        Assert.Throws<ArgumentException>(() => Cloak(weight: -1));
        var c = Cloak();
        var shrugged = Pose.ToArray(); shrugged[8] = shrugged[5];
        // Each of these is refused: a pose of 18 joints, a negative dt, joints 5 and 8 at one
        // point, and a default Quaternion rotation.
        Assert.False(Step(c, Pose.Take(18).ToArray()) || Step(c, Pose, dt: -1) || Step(c, shrugged) || c.Step(0.05f, Pose, default, default, 0, 0));
        Assert.True(Step(c, Pose, dt: 0));
        Assert.True(Step(c, Pose, dt: 0));
        // Zero dt is accepted, and only the first accepted step resets.
        Assert.Equal(1, c.ResetCount);
        Step(c, Pose, dt: 0.3f);
        Step(c, Pose, yaw: 3);
        // A dt of 0.3 and a yaw of 3 each force one more reset.
        Assert.Equal(3, c.ResetCount);
    }

    [Fact]
    public void Boundary_PinsTheTopRowOfBothFacesAndAHandPushesTheClothOut()
    {
        var c = Cloak();
        var boundary = Rest.Take(65).Concat(Rest.Skip(1235).Take(65)).Select(v => v + Vector3.UnitY * 0.05f).ToArray();
        c.SetAttachmentBoundary(boundary);
        // The boundary must hold 130 points, one per top-row vertex of both faces; 129 is
        // rejected.
        Assert.Throws<ArgumentException>(() => c.SetAttachmentBoundary(new Vector3[129]));
        var pose = Pose.ToArray();
        pose[10] = new Vector3(0.1f, 1.0f, -0.195f);
        Step(c, pose);
        Assert.Equal(boundary, c.Vertices.Take(65).Concat(c.Vertices.Skip(1235).Take(65)));
        // Joint 10 sits 0.005 in front of the front face, yet every vertex ends at least 0.0575
        // from it.
        Assert.All(c.Vertices, v => Assert.True(Vector3.Distance(v, pose[10]) >= 0.0575f));
    }
}
