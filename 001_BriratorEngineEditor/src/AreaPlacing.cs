/*
 * Turns a press, drag and release on the ground into a new box or circle. A Begin call arms the
 * tool, Press sets the anchor, Hover moves the pointer and Release freezes both into a pending
 * finish. RunRequest later hands that finish to the area editor and keeps what the editor returns
 * as Failure. Draw and DrawLabels render the live outline and its size from the anchor and the
 * pointer each frame. Every point is flattened to height zero.
 */
using Brirator.Engine.Numerics;
using Brirator.Engine.Platform;
using Brirator.Engine.Render;
using ImGuiNET;

namespace Brirator.Engine.Editor;

// Draws a box or a circle: press on the ground, drag out the extent, release, and the box or circle is placed.
internal sealed class AreaPlacing
{
    private const string BoxHint = "Press on the ground at one corner and drag to the opposite corner. Esc cancels.";
    private const string CircleHint = "Press on the ground at the centre and drag out the radius. Esc cancels.";

    /// <summary>
    /// One colour serves the outline, the size label and the hint.
    /// </summary>
    private static readonly System.Numerics.Vector3 BandColor = new(1f, 1f, 0.6f);

    private readonly AreaEditor _editor;
    private readonly DrapedLines _drape;

    /// <summary>
    /// Null until a press lands on the ground. Draw and DrawLabels need both this and _pointer
    /// before they show anything.
    /// </summary>
    private Vec3i? _anchor;
    private Vec3i? _pointer;
    /// <summary>
    /// Set once per gesture on release. While it is set, Press and Release are ignored, though
    /// Hover still moves the pointer, until Reset clears it.
    /// </summary>
    private (Vec3i Anchor, Vec3i Release)? _finish;

    public AreaPlacing(AreaEditor editor, DrapedLines drape)
    {
        _editor = editor;
        _drape = drape;
    }

    // True while a box or a circle is being drawn.
    public bool Active { get; private set; }

    // True when the box being drawn is a circle. The hint reads it.
    public bool Circle { get; private set; }

    /// <summary>
    /// What the last create call returned. Begin and Cancel clear it.
    /// </summary>
    public string? Failure { get; private set; }

    /// <summary>
    /// When it returns true, Begin refuses and the start buttons are disabled, and WhyNoStart gives
    /// the message.
    /// </summary>
    public Func<bool>? Blocked { get; set; }

    public string? WhyNoStart => Blocked?.Invoke() == true ? "A route is being placed." : null;

    public string Hint => Circle ? CircleHint : BoxHint;

    public void BeginBox() => Begin(circle: false);

    public void BeginCircle() => Begin(circle: true);

    // The press. It does nothing off the ground.
    public void Press(Vec3i? ground)
    {
        // A pending release blocks a new press, so the anchor cannot move before the finished
        // shape is filed.
        if (!Active || _finish != null || ground == null)
        {
            return;
        }

        _anchor = Flat(ground.Value);
        _pointer = _anchor;
    }

    // The drag, to the ground under the cursor.
    public void Hover(Vec3i? ground)
    {
        if (!Active || ground == null)
        {
            return;
        }

        _pointer = Flat(ground.Value);
    }

    // The release. The box or circle is filed by RunRequest.
    public void Release(Vec3i? ground)
    {
        if (!Active || _finish != null || _anchor is not { } at)
        {
            return;
        }

        // A release off the ground falls back to the last hovered point, then to the anchor
        // itself, which gives a zero-size box or a radius of 0.
        _finish = (at, ground is { } on ? Flat(on) : _pointer ?? at);
    }

    public void Cancel()
    {
        if (Active)
        {
            Reset();
            Failure = null;
        }
    }

    public void RunRequest()
    {
        if (_finish is not ({ } at, { } wherever))
        {
            return;
        }

        var circle = Circle;
        // The gesture is cleared before the create call, so the tool ends after one shape whether
        // the editor accepts it or not.
        Reset();
        Failure = circle ? _editor.CreateCircle(at, Radius(at, wherever)) : _editor.CreateBox(at, wherever);
    }

    // The box or the circle as it stands, draped over the ground.
    public void Draw(WireframeRenderer wireframe, Camera camera, float aspect)
    {
        if (!Active || _anchor is not { } at || _pointer is not { } wherever)
        {
            return;
        }

        var lines = new List<System.Numerics.Vector3>();

        if (Circle)
        {
            _drape.AddCircle(lines, at, Radius(at, wherever));
            _drape.AddPost(lines, at.X, at.Y, 10000);
        }
        else
        {
            _drape.AddRectangle(lines, at, wherever);
        }

        MissionOverlay.DrawLines(wireframe, camera, aspect, lines, BandColor);
    }

    // The near side's length or its radius, and the prompt across the top of the viewport.
    public void DrawLabels(Camera camera, System.Numerics.Vector2 display, float top)
    {
        if (!Active)
        {
            return;
        }

        var draw = ImGui.GetBackgroundDrawList();

        if (_anchor is { } at && _pointer is { } wherever)
        {
            // The size label sits beside the pointer's ground point and is skipped when the
            // projection gives no screen position.
            var on = new ScreenProjection(camera).ToScreen(_drape.OnGround(wherever.X, wherever.Y));

            if (on is { } screen)
            {
                // For example, an anchor at (0,0) and a pointer at (300,-400) reads as 300 by 400
                // for a box and as a radius of 500 for a circle.
                var text = Circle
                    ? $"radius {MissionText.Distance(Radius(at, wherever))}"
                    : $"{MissionText.Distance(Math.Abs(wherever.X - at.X))} by {MissionText.Distance(Math.Abs(wherever.Y - at.Y))}";

                MissionOverlay.Label(draw, screen + new System.Numerics.Vector2(ScaledImGui.Scaled(10f), 0f), text, BandColor);
            }
        }

        var size = ImGui.CalcTextSize(Hint);
        // Centred across the display, (display width − text width) / 2, placed a scaled 16 below
        // the top.
        MissionOverlay.Label(draw, new System.Numerics.Vector2((display.X - size.X) / 2f, top + ScaledImGui.Scaled(16f)), Hint, BandColor);
    }

    public void DrawToolboxEntry()
    {
        if (Active)
        {
            ImGui.Text(Circle ? "New circle" : "New box");
            ImGui.SameLine();

            if (ImGui.Button("Cancel##area"))
            {
                Cancel();
            }

            EditorText.Note(Hint);
        }
        else
        {
            DrawStartButtons(small: false);
        }

        EditorText.Reason(Failure, "");
    }

    public void DrawStartButtons(bool small)
    {
        // Begin makes the same check, so a caller other than these buttons still cannot start a
        // second gesture.
        ImGui.BeginDisabled(Active || WhyNoStart != null);

        if (small ? ImGui.SmallButton("New box") : ImGui.Button("New box"))
        {
            BeginBox();
        }

        ImGui.SameLine();

        if (small ? ImGui.SmallButton("New circle") : ImGui.Button("New circle"))
        {
            BeginCircle();
        }

        ImGui.EndDisabled();
    }

    private void Begin(bool circle)
    {
        if (Active || WhyNoStart != null)
        {
            return;
        }

        Reset();
        Circle = circle;
        Failure = null;
        Active = true;
    }

    private void Reset()
    {
        _anchor = null;
        _pointer = null;
        _finish = null;
        Active = false;
    }

    private static int Radius(Vec3i centre, Vec3i to)
    {
        // Working in double keeps coordinate differences from overflowing int. For example, (0,0)
        // to (3,4) gives 5, and (0,0) to (1,1) gives 1.414, which rounds to 1.
        var distance = Math.Sqrt(((double)to.X - centre.X) * ((double)to.X - centre.X) + ((double)to.Y - centre.Y) * ((double)to.Y - centre.Y));
        // The clamp keeps a very large distance within int before the cast.
        return (int)Math.Min(Math.Round(distance), int.MaxValue);
    }

    private static Vec3i Flat(Vec3i at) => new(at.X, at.Y, 0);
}
