using System.Numerics;
using Brirator.Engine.Platform;
using DorbeVia.Core.Data.File.Msn;
using ImGuiNET;

namespace Brirator.Engine.Editor;

/// <summary>The campaign‑variable writes of an action or an objective, each a variable and an
/// operation code.</summary>
/// <remarks>A request always removes by position, because a layer may hold two writes naming one
/// variable.</remarks>
internal sealed class CampaignVariableWrites
{
    private readonly CampaignVariablePicker _picker = new();

    /// <summary>The width of the operation combo, before scaling.</summary>
    private const float OperationWidth = 100f;

    /// <summary>The operations a layer can fire, with their codes, in the order a combo lists them.</summary>
    public static IReadOnlyList<(short Code, WriteOperation Operation)> Offered(WriteLayer layer)
    {
        // The default layer's range yields codes 13 to 16, each setting the value to its code
        // minus 12, so 13 sets 1 and 16 sets 4. Every layer lists add‑one, which Kept relies on.
        return layer switch
        {
            WriteLayer.Action =>
            [
                (6, WriteOperation.AddOne), (5, WriteOperation.SetTo(0))
            ],
            WriteLayer.Objective => [(4, WriteOperation.SetTo(1)),
                (5, WriteOperation.SetTo(0)),
                (6, WriteOperation.AddOne), (7, WriteOperation.SubtractOne)
            ],
            _ => [(1, WriteOperation.SetTo(0)),
                (2, WriteOperation.AddOne),
                .. Enumerable.Range(13, 4).Select(code => (
                    (short)code,
                    WriteOperation.SetTo((short)(code - 12))))
            ]
        };
    }

    /// <summary>The operation behind a code in a layer; <see cref="WriteOperation.Unknown"/> for a
    /// code the layer never fires.</summary>
    public static WriteOperation Operation(WriteLayer layer, short code)
    {
        // Codes are unique within each layer's list, so the first match is the only one.
        foreach (var (offered, operation) in Offered(layer))
        {
            if (offered == code)
                return operation;
        }

        return WriteOperation.Unknown;
    }

    /// <summary>The whole write as a sentence.</summary>
    public static string Sentence(WriteLayer layer, short variable, short code)
    {
        // A negative variable marks an unchosen slot, whatever its code.
        if (variable < 0)
            return "No campaign variable chosen (no effect in play)";

        var operation = Operation(layer, code);
        // An unknown code shows the raw variable number rather than its label phrase.
        return operation.Sentence(operation.Kind == WriteKind.Unknown
            ? $"campaign variable {variable}"
            : CampaignVariableLabels.WritePhrase(variable));
    }

    /// <summary>Draws the writes a layer holds, each operation a combo beside its variable picker;
    /// returns the edit asked for this frame, or null.</summary>
    /// <param name="heading">The label above the list.</param>
    /// <param name="layer">The layer whose operations a row offers.</param>
    /// <param name="writes">The writes the layer holds, variable and operation code.</param>
    /// <param name="source">The open mission, for the campaign-variable list.</param>
    /// <param name="locked">True when the writes may not be edited.</param>
    /// <param name="whyNoAdd">Why a write may not be added, or null when it may.</param>
    public WriteRequest? Draw(string heading, WriteLayer layer, IReadOnlyList<(short Variable, short Code)> writes,
        MissionDocument source, bool locked, string? whyNoAdd)
    {
        ImGui.Spacing();
        ImGui.TextWrapped(heading + ":");
        // Only one edit is returned per frame; a later control in the same frame replaces an
        // earlier request.
        WriteRequest? request = null;

        for (var slot = 0; slot < writes.Count; slot++)
        {
            var (variable, code) = writes[slot];
            // Each row reuses the labels "##operation" and "Remove", so the slot ID keeps their
            // ImGui identities apart.
            ImGui.PushID($"write{slot}");
            ImGui.Bullet();
            ImGui.TextWrapped(Sentence(layer, variable, code));

            ImGui.BeginDisabled(locked);
            ImGui.SetNextItemWidth(ScaledImGui.Scaled(OperationWidth));
            if (EditorText.BeginCombo("##operation", Operation(layer, code).Choice, ImGuiComboFlags.None))
            {
                foreach (var (offered, operation) in Offered(layer))
                {
                    // Reselecting the current code asks for nothing. An unchosen variable is
                    // raised to 0 so the write gets a real variable.
                    if (ImGui.Selectable(operation.Choice, offered == code) && offered != code)
                        request = new SetWriteRequest(slot, Math.Max(variable, (short)0), offered);
                }

                ImGui.EndCombo();
            }

            ImGui.SameLine();
            // The picker's negative width leaves room for the Remove button on the same line.
            var reserved = EditorText.ButtonRoom("Remove");
            var chosen = _picker.Draw("##variable", variable < 0 ? null : variable, source,
                forWrite: true, -reserved);
            // Choosing the variable already held asks for nothing.
            if (chosen is { } picked && picked != variable)
                request = new SetWriteRequest(slot, picked, Kept(layer, code));

            ImGui.SameLine();
            if (ImGui.SmallButton("Remove"))
                request = new RemoveWriteRequest(slot);

            // The disabled block also covers Remove, so a locked list can't lose writes.
            ImGui.EndDisabled();
            ImGui.PopID();
        }

        if (writes.Count == 0)
            EditorText.Note("It sets no campaign variable.");

        ImGui.BeginDisabled(locked || whyNoAdd is not null);
        if (ImGui.Button("Add"))
            request = new AddWriteRequest();
        ImGui.EndDisabled();
        EditorText.Reason(whyNoAdd, "");
        return request;
    }

    /// <summary>Draws writes as read-only sentences.</summary>
    /// <param name="heading">The label above the list.</param>
    /// <param name="layer">The layer whose operations the lines use.</param>
    /// <param name="writes">The writes the layer holds, variable and operation code.</param>
    public static void DrawReadOnly(string heading, WriteLayer layer,
        IReadOnlyList<(short Variable, short Code)> writes)
    {
        ImGui.Separator();
        ImGui.TextWrapped(heading + ":");
        if (!DrawLines(layer, writes))
            EditorText.Note("It sets no campaign variable.");
    }

    /// <summary>The sentences, one per set write; true when any was drawn.</summary>
    public static bool DrawLines(WriteLayer layer, IReadOnlyList<(short Variable, short Code)> writes)
    {
        var drawn = false;
        // Unchosen slots are skipped here, unlike in Draw, so a list of only unchosen slots reads
        // as setting nothing.
        foreach (var (variable, code) in writes.Where(write => write.Variable >= 0))
        {
            ImGui.Bullet();
            ImGui.TextWrapped(Sentence(layer, variable, code));
            drawn = true;
        }

        return drawn;
    }

    /// <summary>The `(variable, code)` pairs of two parallel lists, up to the shorter.</summary>
    public static IReadOnlyList<(short Variable, short Code)> Pairs(IReadOnlyList<short> variables,
        IReadOnlyList<short> codes)
    {
        // Entries past the shorter list are ignored: 3 variables and 2 codes give 2 pairs.
        return Enumerable.Range(0, Math.Min(variables.Count, codes.Count))
            .Select(slot => (variables[slot], codes[slot])).ToList();
    }

    /// <summary>The `(variable, code)` pairs an interleaved list stores, an incomplete trailing
    /// pair dropped.</summary>
    public static IReadOnlyList<(short Variable, short Code)> Interleaved(IReadOnlyList<short> words)
    {
        // An odd count drops the last word: 5 words give 2 pairs.
        return Enumerable.Range(0, words.Count / 2)
            .Select(pair => (words[pair * 2], words[pair * 2 + 1])).ToList();
    }

    /// <summary>The code kept when a write's variable changes: the same code, or the layer's
    /// add‑one when the code is unknown.</summary>
    private static short Kept(WriteLayer layer, short code)
    {
        // First always finds a match, since every layer offers add‑one.
        return Operation(layer, code).Kind == WriteKind.Unknown
            ? Offered(layer).First(offered => offered.Operation == WriteOperation.AddOne).Code
            : code;
    }
}
