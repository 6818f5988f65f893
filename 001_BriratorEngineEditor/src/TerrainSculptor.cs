using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Brirator.Engine.Numerics;
using Brirator.Engine.Platform;
using Brirator.Engine.Render;
using Brirator.Engine.Sim;
using Brirator.Engine.Terrain;
using DorbeVia.Core.Data.File.Dat.Sim;
using DorbeVia.Core.Data.File.Msn;
using ImGuiNET;

namespace Brirator.Engine.Editor;

/// <summary>
/// Sculpts the ground directly: a tool held over it raises, lowers, smooths or levels every height point
/// of the mission's terrain that its brush covers.
///
/// A zone of the install is shared by every mission played on it, so the first stroke offers to give
/// the mission a terrain of its own: <see cref="TerrainChanger"/> copies the zone's terrain into the
/// mission, and this tool sculpts that copy.
/// </summary>
internal sealed class TerrainSculptor
{
    private const string PromptTitle = "Sculpt this mission's terrain###sculpt-own-terrain";

    /// <summary>Full brush strength: height steps a second that points are raised, lowered or brought
    /// towards the elevation set below.</summary>
    private const float FullRate = 128f;

    /// <summary>Full smoothing strength: the fraction a second a covered point moves to the average
    /// around it before the brush's own fade and strength.</summary>
    private const float SmoothRate = 10f;

    /// <summary>The longest frame time a drag is applied over, so a stall does not jump the terrain.</summary>
    private const double LongestFrame = 0.1;

    private static readonly Vector3 RingColor = new Vector3(1f, 0.75f, 0.35f);

    public const float MinRadius = 0.5f;
    public const float MaxRadius = 16f;

    private readonly MissionDocument _source;
    private readonly SimWorld _world;
    private readonly EditHistory _history;
    private readonly TerrainLeveller _leveller;
    private readonly SceneSync _sync;
    private readonly TerrainChanger _changer;
    private readonly DrapedLines _drape;
    private readonly FlyerHeights _flyers;

    private Stroke? _stroke;
    private float _wheel;
    private bool _asking;
    private bool _raised;
    private bool _copyRequested;

    public float Radius { get; private set; } = 4f;
    public int Strength { get; private set; } = 25;
    public int Elevation { get; private set; } = 128;

    public TerrainSculptor(MissionDocument source, SimWorld world, MissionIndex index, EditHistory history,
        TerrainLeveller leveller, SceneSync sync, TerrainChanger changer, DrapedLines drape)
    {
        _source = source;
        _world = world;
        _history = history;
        _leveller = leveller;
        _sync = sync;
        _changer = changer;
        _drape = drape;
        _flyers = new FlyerHeights(source, index);
    }

    public SculptTool Tool { get; set; }

    /// <summary>Set while another tool is placing something on the terrain, which then owns the mouse.</summary>
    public System.Func<bool>? Blocked { get; set; }

    public bool Active { get; private set; }
    public bool Stroking => _stroke != null;

    /// <summary>True while the dialog that settles giving the mission its own terrain is showing.</summary>
    public bool Asking => _asking;

    /// <summary>Why the last copy failed, shown under the tool; null otherwise.</summary>
    public string? Failure { get; private set; }

    /// <summary>A small caveat left by the last stroke, shown under the tool; null when there is none.</summary>
    public string? Note { get; private set; }

    /// <summary>Runs each frame before the tool's input is read.</summary>
    public void Update(bool tabShown)
    {
        // A stroke under way is ended and recorded as one edit as soon as the tab is hidden or
        // another tool blocks this one.
        bool active = tabShown && Blocked?.Invoke() != true;
        if (!active)
            Release();
        Active = active;

        // Structures flatten the terrain under them; that is off while sculpting, so the height points
        // shown are the ground itself
        var leveller = _leveller;
        // Flattening must end up as the opposite of active, so it flips exactly when it currently
        // equals active. Relevelling runs on that flip, and on every frame while sculpting.
        bool changed = leveller.Flattening == active;
        leveller.Flattening = !active;
        if (changed || active)
            leveller.Relevel();
    }

    /// <summary>Wheel turns over the view grow or shrink the brush.</summary>
    public void Wheel(float notches)
    {
        _wheel += notches;
        // Truncating keeps partial notches for later turns. Three turns of 0.4 give one step with
        // 0.2 left over, and -1.5 gives one step down with -0.5 left over.
        int steps = (int)MathF.Truncate(_wheel);
        _wheel -= steps;
        Grow(steps);
    }

    /// <summary>Grows (positive) or shrinks (negative) the brush by half-cell steps up to one cell, whole
    /// ones above it. Shared with <c>[</c> and <c>]</c>.</summary>
    public void Grow(int steps)
    {
        // Growing and shrinking test 1 differently, so the radius runs 0.5, 1, 2, 3 … 16 both
        // ways.
        for (; steps > 0; steps--)
            Radius = Math.Min(Radius < 1f ? Radius + 0.5f : Radius + 1f, MaxRadius);
        for (; steps < 0; steps++)
            Radius = Math.Max(Radius <= 1f ? Radius - 0.5f : Radius - 1f, MinRadius);
    }

    /// <summary>Begins a stroke under the cursor, or, with shift and the set-height tool, picks up that
    /// spot's elevation.</summary>
    public void Press(Vec3i? ground, bool shift)
    {
        // No new stroke starts while one is held or the prompt is showing.
        if (!Active || Stroking || _asking)
            return;

        var terrain = _world.Terrain;
        if (Tool == SculptTool.SetHeight && shift)
        {
            // Elevation is in height steps: the world height divided by HeightScale, rounded and
            // clamped to a byte. A height of 1000 with a scale of 8 gives 125.
            if (ground != null)
                Elevation = Math.Clamp((int)MathF.Round((float)terrain.HeightAtWorld(ground.Value.X, ground.Value.Y)
                    / terrain.HeightScale), 0, 255);
            return;
        }

        // Terrain that cannot be sculpted gets neither a stroke nor the prompt. Picking up an
        // elevation above still works.
        if (_changer.WhyFixed != null)
            return;

        Failure = null;
        Note = null;

        // Not sculpting the mission's own terrain: the first stroke asks.
        if (_changer.OwnZone == null)
        {
            _asking = true;
            _raised = false;
            return;
        }

        // This is the stroke's starting heights. Release reads its before strip from here.
        byte[] start = new byte[terrain.Width * terrain.Height];
        // These are fractional heights that a stroke accumulates into. Rounding to bytes every
        // frame would lose slow brushes: at 1% strength and 60 frames a second, a frame adds 0.01
        // × 128 / 60 ≈ 0.02 steps, which would always round back.
        float[] average = new float[start.Length];
        for (int y = 0; y < terrain.Height; y++)
        {
            for (int x = 0; x < terrain.Width; x++)
            {
                int index = terrain.CellIndex(x, y);
                start[index] = terrain.LoadedHeightAt(x, y);
                average[index] = start[index];
            }
        }

        // This records the ground under each flyer at the start, keyed by its point, and Rise
        // measures against it on release. Where two flyers share a point, the later one's ground
        // is kept.
        var flyers = _flyers.Read();
        var grounds = new Dictionary<short, int>();
        foreach (var flyer in flyers)
            grounds[flyer.Point] = terrain.HeightAtWorld(flyer.X, flyer.Y);

        _stroke = new Stroke(terrain, start, average, flyers, grounds);
    }

    /// <summary>Advances the stroke while the button is held, over the elapsed seconds. Shift flips it
    /// between raising and lowering.</summary>
    public void Hold(Vec3i? ground, double seconds, bool swap)
    {
        var stroke = _stroke;
        // Nothing is written once the world's terrain is no longer the one the stroke began on.
        if (stroke == null || ground == null || stroke.Terrain != _world.Terrain)
            return;

        var terrain = stroke.Terrain;
        // The cursor is in cell units. The box holds every cell within Radius along each axis,
        // clipped to the grid. For example, cx 10.3 with radius 4 gives columns 7 to 14. A cursor
        // wholly off the grid leaves an empty box.
        float cx = (float)ground.Value.X / terrain.CellSize;
        float cy = (float)ground.Value.Y / terrain.CellSize;
        int left = Math.Max((int)MathF.Ceiling(cx - Radius), 0);
        int right = Math.Min((int)MathF.Floor(cx + Radius), terrain.Width - 1);
        int bottom = Math.Max((int)MathF.Ceiling(cy - Radius), 0);
        int top = Math.Min((int)MathF.Floor(cy + Radius), terrain.Height - 1);
        if (left > right || bottom > top)
            return;

        float elapsed = (float)Math.Min(seconds, LongestFrame);
        float effect = Strength / 100f;
        // Shift swaps direction, so Lower with shift raises. Only the raise and lower arm reads
        // this.
        bool raised = (Tool == SculptTool.Raise) != swap;

        // For smoothing, the average around each covered point, taken before any is changed
        int span = right - left + 1;
        // Averages are taken from the heights before this frame changes any, so the order in which
        // points are visited does not matter.
        float[]? averages = Tool == SculptTool.Smooth ? Averages(stroke, left, bottom, right, top) : null;

        // The whole box is written back. Points outside the disc, or left unchanged, carry their
        // current value.
        var putBack = new byte[span * (top - bottom + 1)];
        bool changed = false;
        for (int y = bottom; y <= top; y++)
        {
            for (int x = left; x <= right; x++)
            {
                // The height point as it stands, which during a drag is what the last frame wrote
                byte current = terrain.LoadedHeightAt(x, y);

                // Reach is the distance over the radius, so the box's corners beyond the disc are
                // skipped.
                float reach = MathF.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy)) / Radius;
                if (reach < 1f)
                {
                    int index = terrain.CellIndex(x, y);
                    float was = stroke.Heights[index];
                    float fade = Falloff(reach);
                    // Smoothing moves a fraction of the way to the average, capped at the whole
                    // way so it never overshoots. At 25%, 0.016 s and the centre, that is 10 ×
                    // 0.25 × 0.016 = 0.04. Set height ignores Strength and steps up to FullRate ×
                    // elapsed × fade towards Elevation, stopping on it: 12.8 steps over 0.1 s at
                    // the centre. Raise and lower move by 25% over 0.1 s at the centre: 0.25 × 128
                    // × 0.1 = 3.2 steps.
                    float next = Tool switch
                    {
                        SculptTool.Smooth => was
                            + (averages![(y - bottom) * span + x - left] - was) * MathF.Min(SmoothRate * effect * elapsed * fade, 1f),
                        SculptTool.SetHeight => was + Math.Clamp(Elevation - was, -FullRate * elapsed * fade,
                            FullRate * elapsed * fade),
                        _ => was + (raised ? 1f : -1f) * effect * FullRate * elapsed * fade,
                    };
                    // Height points are bytes, so the result is kept within 0 to 255.
                    float raisedTo = Math.Clamp(next, 0f, 255f);
                    stroke.Heights[index] = raisedTo;

                    byte rounded = (byte)MathF.Round(raisedTo);
                    // Only points whose byte changes widen the stroke's bounds.
                    if (rounded != current)
                    {
                        current = rounded;
                        changed = true;
                        stroke.Touch(x, y);
                    }
                }

                putBack[(y - bottom) * span + x - left] = current;
            }
        }

        // When no byte changed, this skips the write and the relevel.
        if (!changed)
            return;

        terrain.WriteLoadedHeights(left, bottom, span, putBack);
        _leveller.Invalidate();
        _leveller.Relevel();
    }

    /// <summary>Ends the stroke, making its changes one edit: the strip of height points it changed as
    /// it was before and after, the mission's own zone files before and after, and the flyer positions
    /// moved along with the ground.</summary>
    public void Release()
    {
        var stroke = _stroke;
        if (stroke == null)
            return;

        // The stroke is cleared first, so Stroking is false however this returns.
        _stroke = null;
        // Right stays -1 until some point changes, so a stroke that changed nothing leaves no
        // edit.
        if (stroke.Right < 0)
            return;

        var terrain = stroke.Terrain;
        int width = stroke.Right - stroke.Left + 1;
        var before = new byte[width * (stroke.Top - stroke.Bottom + 1)];
        var after = new byte[before.Length];
        for (int y = stroke.Bottom; y <= stroke.Top; y++)
        {
            for (int x = stroke.Left; x <= stroke.Right; x++)
            {
                int index = (y - stroke.Bottom) * width + x - stroke.Left;
                before[index] = stroke.Start[terrain.CellIndex(x, y)];
                after[index] = terrain.LoadedHeightAt(x, y);
            }
        }

        // Points may have come back to where they started; then no edit is recorded.
        if (before.AsSpan().SequenceEqual(after))
            return;

        var zoneBefore = _changer.OwnZone!;
        var zoneAfter = _changer.TakeSculpted();
        var skipped = new List<string>();

        MsnEdit? change = null;
        // Only flyers whose ground moved are changed, and change stays null when none did.
        var moved = stroke.Flyers.Where(flyer => Rise(stroke, flyer) != 0).ToList();
        if (moved.Count > 0)
        {
            change = _sync.Run(() => _source.Change(() =>
            {
                _flyers.Raise(moved, 0, 0,
                    flyer => Rise(stroke, flyer), skipped);
            }));
        }
        // Raise fills skipped with the positions it left alone. The note is cleared when there are
        // none.
        Note = skipped.Count > 0 ? "Flyer positions left at their height: "
            + string.Join(" ", skipped) : null;

        // Redo writes the strip from After; Undo writes it from Before.
        _history.Record(new SculptEdit(this, terrain, stroke.Left, stroke.Bottom, width,
            before, after, zoneBefore, zoneAfter, change));
    }

    /// <summary>Runs what the prompt asked for, outside of drawing it: copying the zone's terrain into
    /// the mission.</summary>
    public void RunRequest()
    {
        if (_copyRequested)
        {
            _copyRequested = false;
            // Failure is null when the copy succeeds.
            Failure = _changer.CopyZone();
        }
    }

    /// <summary>Adds the brush's disc to the ground discs while the tool is being used.</summary>
    public void Paint(GroundDiscs discs, Vec3i? pointer)
    {
        if (!Active || pointer == null)
            return;

        var centre = WorldScale.ToRender(pointer.Value);
        discs.Items.Add(new GroundDisc(new Vector2(centre.X, centre.Z),
            WorldScale.DistanceToRender(RadiusWorld),
            new Vector4(RingColor, (Tool == SculptTool.SetHeight ? 100 : Strength) / 200f)));
    }

    /// <summary>Draws the ring around the ground the brush covers.</summary>
    public void Draw(WireframeRenderer wireframe, Camera camera, float aspect, Vec3i? pointer)
    {
        if (!Active || pointer == null)
            return;

        var lines = new List<Vector3>();
        _drape.AddCircle(lines, pointer.Value, RadiusWorld);
        MissionOverlay.DrawLines(wireframe, camera, aspect, lines, RingColor);
    }

    /// <summary>The brush radius in the same units as world X and Y.</summary>
    private int RadiusWorld => (int)(Radius * _world.Terrain.CellSize);

    /// <summary>Lays out the Sculpt page of the toolbox.</summary>
    public void DrawToolboxEntry()
    {
        string tip = Tool switch
        {
            SculptTool.Smooth => "Click and drag to smooth the terrain, evening out bumps and hollows.",
            SculptTool.SetHeight => "Click and drag to bring the terrain to the elevation set below."
                + " Shift-click the terrain to pick up its elevation.",
            _ => "Click and drag to raise or lower the terrain. Hold Shift to move it in the opposite direction.",
        };
        EditorText.Note(tip + " The mouse wheel, or [ and ], change the radius.");

        ImGui.AlignTextToFramePadding();
        ImGui.Text("Tool:");
        // The room needed is the radio button's box, the inner spacing and its label.
        SameLineIfRoom(ImGui.GetFrameHeight() + ImGui.GetStyle().ItemInnerSpacing.X
            + EditorText.TextRoom("Raise"));
        if (ImGui.RadioButton("Raise", Tool == SculptTool.Raise))
            Tool = SculptTool.Raise;
        EditorText.Tooltip("Raises the ground under the brush. Hold Shift to lower it instead.");
        SameLineIfRoom(ImGui.GetFrameHeight() + ImGui.GetStyle().ItemInnerSpacing.X
            + EditorText.TextRoom("Lower"));
        if (ImGui.RadioButton("Lower", Tool == SculptTool.Lower))
            Tool = SculptTool.Lower;
        EditorText.Tooltip("Lowers the ground under the brush. Hold Shift to raise it instead.");
        SameLineIfRoom(ImGui.GetFrameHeight() + ImGui.GetStyle().ItemInnerSpacing.X
            + EditorText.TextRoom("Smooth"));
        if (ImGui.RadioButton("Smooth", Tool == SculptTool.Smooth))
            Tool = SculptTool.Smooth;
        EditorText.Tooltip("Evens out the ground under the brush, each point toward the average of those around it.");
        SameLineIfRoom(ImGui.GetFrameHeight() + ImGui.GetStyle().ItemInnerSpacing.X
            + EditorText.TextRoom("Set height"));
        if (ImGui.RadioButton("Set height", Tool == SculptTool.SetHeight))
            Tool = SculptTool.SetHeight;
        EditorText.Tooltip("Brings the ground under the brush to the elevation set below."
            + " Shift-click the ground to set the elevation to its own.");

        float radius = Radius;
        string outputRadius = MissionText.Metres(RadiusWorld);
        if (ImGui.SliderFloat("Radius", ref radius, MinRadius, MaxRadius, outputRadius,
                ImGuiSliderFlags.AlwaysClamp | ImGuiSliderFlags.Logarithmic))
            Radius = Snapped(radius);
        EditorText.Tooltip("How far the brush reaches from its center: a half of a ground cell up to 16"
            + " cells. The mouse wheel over the view, and [ and ], change it too.");

        if (Tool == SculptTool.SetHeight)
        {
            int elevation = Elevation;
            if (ImGui.SliderInt("Elevation", ref elevation, 0, 255,
                    MissionText.Metres(Elevation * _world.Terrain.HeightScale),
                    ImGuiSliderFlags.AlwaysClamp))
                Elevation = elevation;
            EditorText.Tooltip("The elevation the brush brings the ground to, from the terrain's lowest to"
                + " its highest. Shift-click the ground to take its elevation.");
        }
        else
        {
            int strength = Strength;
            if (ImGui.SliderInt("Strength", ref strength, 1, 100, "%d%%", ImGuiSliderFlags.AlwaysClamp))
                Strength = strength;
            EditorText.Tooltip(Tool == SculptTool.Smooth
                ? "How fast the brush evens out the ground at its center while it is held."
                : "How fast the brush raises or lowers the ground at its center while it is held.");
        }
        ImGui.Separator();

        EditorText.Reason(_changer.WhyFixed, "Cannot be sculpted: ");
        EditorText.Reason(Blocked?.Invoke() == true ? "A route or trigger area is being placed." : null, "");
        EditorText.Reason(Failure, "No terrain of its own: ");
        if (Note != null)
            EditorText.Note(Note);
        EditorText.Note("Terrain flattening from structures is not shown while sculpting.");
    }

    /// <summary>Draws the dialog asking whether the mission gets a terrain of its own, when it is
    /// showing. The copying itself runs later, in <see cref="RunRequest"/>.</summary>
    public void DrawPrompt()
    {
        if (!_asking)
            return;

        EditorModal.Raise(PromptTitle, ref _raised);
        ImGui.SetNextWindowSize(new Vector2(ScaledImGui.Scaled(408), 0));
        ImGui.SetNextWindowPos(ImGui.GetMainViewport().GetCenter(), ImGuiCond.Appearing, new Vector2(.5f, .5f));
        if (!ImGui.BeginPopupModal(PromptTitle, ImGuiWindowFlags.NoResize | ImGuiWindowFlags.NoMove))
        {
            // When the popup is not open, this is cleared.
            _raised = false;
            return;
        }

        short zone = _changer.Zone;
        EditorText.Wrapped($"This mission is played on zone {zone}, one of the install's zones, which"
            + " other missions share.");
        EditorText.Wrapped($"To sculpt it, the mission gets a terrain of its own: a copy of zone {zone},"
            + " saved with the mission. It looks the same until you sculpt it, and you can undo this"
            + " like any other edit.");

        ImGui.Separator();
        bool close = false;
        if (ImGui.Button("Give it its own terrain"))
        {
            // Copying is only requested here; RunRequest does it after drawing.
            _copyRequested = true;
            close = true;
        }
        ImGui.SameLine();
        // Escape cancels too.
        if (ImGui.Button("Cancel") || ImGui.IsKeyPressed(ImGuiKey.Escape))
            close = true;
        if (close)
        {
            _asking = false;
            ImGui.CloseCurrentPopup();
        }
        ImGui.EndPopup();
    }

    /// <summary>Half-cell steps while under one cell across, whole cells above it.</summary>
    private static float Snapped(float radius) => Math.Clamp(radius < 1
        ? MathF.Round(radius / .5f) * .5f
        : MathF.Round(radius), MinRadius, MaxRadius);

    private static void SameLineIfRoom(float width)
    {
        ImGui.SameLine();
        // The item first goes on the same line, then wraps when the remaining width is short.
        if (ImGui.GetContentRegionAvail().X < width)
            ImGui.NewLine();
    }

    /// <summary>The average of each point's height and the up to eight around it, over the bounds the
    /// brush reaches, before any is changed.</summary>
    private static float[] Averages(Stroke stroke, int minX, int minY, int maxX, int maxY)
    {
        var terrain = stroke.Terrain;
        int span = maxX - minX + 1;
        var averages = new float[span * (maxY - minY + 1)];
        for (int y = minY; y <= maxY; y++)
        {
            for (int x = minX; x <= maxX; x++)
            {
                // Points on the grid's edge average fewer: a corner uses 4 and an edge uses 6. The
                // fractional stroke heights are read, not the loaded bytes.
                float sum = 0;
                int count = 0;
                for (int ny = Math.Max(y - 1, 0); ny <= Math.Min(y + 1, terrain.Height - 1); ny++)
                {
                    for (int nx = Math.Max(x - 1, 0); nx <= Math.Min(x + 1, terrain.Width - 1); nx++)
                    {
                        sum += stroke.Heights[terrain.CellIndex(nx, ny)];
                        count++;
                    }
                }
                averages[(y - minY) * span + x - minX] = sum / count;
            }
        }
        return averages;
    }

    /// <summary>Smoothstep: full strength in the middle of the brush easing to none at its edge.</summary>
    private static float Falloff(float reach)
    {
        // For example, reach 0 gives 1, reach 0.5 gives 0.5 and reach 1 gives 0.
        float t = 1 - reach;
        return t * t * (3 - 2 * t);
    }

    /// <summary>How far the ground has risen under a flyer since the stroke began; negative if it fell.</summary>
    private static int Rise(Stroke stroke, FlyerPosition flyer) =>
        stroke.Terrain.HeightAtWorld(flyer.X, flyer.Y) - stroke.Grounds[flyer.Point];

    /// <summary>One drag of the brush, remembered until its button is let go.</summary>
    private sealed class Stroke(HeightGrid terrain, byte[] start, float[] heights,
        IReadOnlyList<FlyerPosition> flyers, Dictionary<short, int> grounds)
    {
        public HeightGrid Terrain { get; } = terrain;
        public byte[] Start { get; } = start;
        public float[] Heights { get; } = heights;
        public IReadOnlyList<FlyerPosition> Flyers { get; } = flyers;
        public Dictionary<short, int> Grounds { get; } = grounds;

        /// <summary>The bounds of the height points changed so far; empty until the first one is.</summary>
        public int Left { get; private set; } = int.MaxValue;
        public int Bottom { get; private set; } = int.MaxValue;
        public int Right { get; private set; } = -1;
        public int Top { get; private set; } = -1;

        public void Touch(int x, int y)
        {
            Left = Math.Min(Left, x);
            Bottom = Math.Min(Bottom, y);
            Right = Math.Max(Right, x);
            Top = Math.Max(Top, y);
        }
    }

    /// <summary>One stroke of the brush as an edit: the strip of height points it changed written back
    /// as it was before or after, with the mission's own zone files and the flyer change that went
    /// with it.</summary>
    private sealed record SculptEdit(TerrainSculptor Sculptor, HeightGrid Terrain, int Left, int Bottom,
        int Width, byte[] Before, byte[] After, ZoneFiles? ZoneBefore, ZoneFiles? ZoneAfter,
        MsnEdit? Change) : IEditorEdit
    {
        public void Undo()
        {
            // This puts back the strip, then the zone files, then the flyer change, and
            // invalidates levelling.
            Terrain.WriteLoadedHeights(Left, Bottom, Width, Before);
            Sculptor._changer.PutSculpted(ZoneBefore!);
            if (Change != null)
                Sculptor._sync.Undo(Change);
            Sculptor._leveller.Invalidate();
        }

        public void Redo()
        {
            Terrain.WriteLoadedHeights(Left, Bottom, Width, After);
            Sculptor._changer.PutSculpted(ZoneAfter!);
            if (Change != null)
                Sculptor._sync.Redo(Change);
            Sculptor._leveller.Invalidate();
        }
    }
}
