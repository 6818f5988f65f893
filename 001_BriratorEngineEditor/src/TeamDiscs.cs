using System.Numerics;
using Brirator.Engine.Render;
using Brirator.Engine.Scene;
using Brirator.Engine.Sim;
using Brirator.Engine.World;

namespace Brirator.Engine.Editor;

/// <summary>The ground discs units and structures take up, colored by side.</summary>
internal static class TeamDiscs
{
    private static readonly Vector4 CybridColor = new(1f, 0.1f, 0.1f, 0.5f);
    private static readonly Vector4 HumanColor = new(0.15f, 0.35f, 1f, 0.5f);

    /// <summary>
    /// One disc a ground vehicle, a flyer or a base structure takes up, on its side's color, from its
    /// side, position and shape radius.
    /// </summary>
    public static void Fill(
        GroundDiscs discs, IEnumerable<SceneObject> shown)
    {
        // Cleared on every call, so the discs always reflect exactly the objects passed in.
        discs.Items.Clear();

        foreach (var thing in shown)
        {
            var sim = thing.Object;
            // Only mechs, flyers and base objects of class Structure get a disc. A radius of zero
            // or less is skipped.
            if (sim is not (MechObject or FlyerObject or BaseObject {
                Class: BaseObject.StructureClass.Structure })
                || sim.ShapeRadius <= 0) continue;

            // The render X and Z give the ground-plane position.
            var flat = WorldScale.ToRender(sim.Position);
            discs.Items.Add(new GroundDisc(
                new Vector2(flat.X, flat.Z),
                WorldScale.DistanceToRender(sim.ShapeRadius),
                sim.Side == MissionSide.Cybrid ? CybridColor : HumanColor));
        }
    }
}
