using System;
using System.IO;
using System.Numerics;
using System.Threading.Tasks;
using DorbeVia.Core.Data.File.Dat.Sim;
using Brirator.Engine.Platform;
using ImGuiNET;
namespace Brirator.Engine.Editor;
/// <summary>
/// The panel's side of one mission's terrain: a form that replaces it from a heightmap image (<see cref="TerrainChanger"/>), and
/// the export of its own heightmap (<see cref="TerrainImages"/>).
/// </summary>
internal sealed class TerrainView
	{
	/// <summary>The picker's button label.</summary>
	const string BrowseLabel = "Browse...";
	/// <summary>How wide the preview is drawn, before the interface scales it.</summary>
	const float PictureSize = 200;
	readonly TerrainChanger _terrain;
	readonly TerrainImageForm _form;
	/// <summary>The mission's name, which names the export file; given by the panel.</summary>
	readonly Func<string> _name;
	/// <summary>
	/// Set false again after each replace request, so the next draw resets the form from the
	/// mission's scale; otherwise the user's choices stay from frame to frame.
	/// </summary>
	bool _formStarted;
	/// <summary>The folder picker's dialog, the last export's outcome, and the folder typed or picked.</summary>
	Task<string> _picking;
	string _exported;
	string _folder = "";

	/// <summary><paramref name="name"/> is the mission's name, which names the export file; the panel gives it.</summary>
	public TerrainView(TerrainChanger terrain, TerrainImageForm form, Func<string> name)
		{
		_terrain = terrain;
		_form = form;
		_name = name;
		}

	/// <param name="owner">The editor window, its native handle, to own the file dialogs; 0 if unknown.</param>
	public void Draw(IntPtr owner)
		{
		ImGui.Text("Replace terrain");
		EditorText.Note("Replace the mission's terrain with a heightmap image of your own, saved with the mission and exported in its"
			+ " mission bundle. Flyers keep their height above the ground; everything else stands on it.");
		if (!_formStarted)
			StartForm();
		var why = _terrain.WhyFixed;
		ImGui.BeginDisabled(why != null);
		_form.Draw(owner);
		if (_form.HasImage)
			{
			_form.DrawPicture(ScaledImGui.Scaled(PictureSize));
			// A press with no zone ready does nothing.
			if (ImGui.Button("Replace terrain") && _form.Zone is { } zone)
				{
				_terrain.Request(zone);
				_formStarted = false;
				}
			}
		ImGui.EndDisabled();
		EditorText.Reason(why);
		EditorText.Reason(_terrain.Failure, "Not replaced: ");
		if (_terrain.Note is { } note)
			EditorText.Note(note);
		DrawExport(owner);
		}

	/// <summary>Starts a blank form at the mission's own scale.</summary>
	void StartForm()
		{
		var (scale, extent) = _terrain.Scale;
		// Clamped so a mission outside the form's range still starts valid: a scale of 10 starts
		// at 12, and the extent is kept between 3 and what that scale allows.
		scale = Math.Clamp(scale, 12, 15);
		_form.Reset(scale, Math.Clamp(extent, 3, ZoneFiles.MaxHeightScale(scale)));
		_formStarted = true;
		}

	void DrawExport(IntPtr owner)
		{
		// The native dialog ends on its own thread, so the result is picked up when it has.
		if (_picking is { IsCompleted: true })
			{
			// Taken and cleared before it is read, so a finished dialog is handled once. A
			// cancelled one, with a null result, leaves the typed folder as it was.
			var task = _picking;
			_picking = null;
			if (task.IsCompletedSuccessfully && task.Result is { } folder)
				_folder = folder;
			else if (task.IsFaulted)
				{
				Console.Error.WriteLine("The folder picker failed: " + task.Exception?.InnerException?.Message);
				_exported = "The folder picker failed; type the folder instead.";
				}
			}
		// The file name follows the mission's current name on every draw.
		var file = _name() + ".png";
		ImGui.Separator();
		ImGui.Text("Export heightmap");
		ImGui.TextWrapped("Writes " + file + ", a grayscale image of the mission's terrain, into a folder.");
		var hasPicker = NativePathPicker.IsAvailable; // Decided once per draw; the dialog ends before the next one can start.
		// Everything is disabled while the dialog is open, so a second one cannot start and the
		// typed folder cannot change before the result replaces it.
		ImGui.BeginDisabled(_picking != null);
		var buttons = EditorText.ButtonRoom("Export") + (hasPicker ? EditorText.ButtonRoom(BrowseLabel) : 0);
		ImGui.SetNextItemWidth(-buttons);
		var pressedEnter = ImGui.InputText("##heightmapFolder", ref _folder, 260, ImGuiInputTextFlags.EnterReturnsTrue);
		if (hasPicker)
			{
			ImGui.SameLine();
			if (ImGui.Button(BrowseLabel + "##heightmapFolder"))
				{
				_exported = null;
				_picking = NativePathPicker.PickAsync("Export heightmap into", _folder.Trim(), owner);
				}
			}
		ImGui.SameLine();
		if (ImGui.Button("Export") || pressedEnter)
			_exported = Export(_folder.Trim(), file);
		ImGui.EndDisabled();
		if (_exported != null)
			EditorText.Note(_exported);
		}

	/// <summary>Writes the terrain's image into a folder; the result, for <see cref="_exported"/>.</summary>
	string Export(string folder, string file)
		{
		if (folder.Length == 0)
			return "Choose a folder.";
		if (!Directory.Exists(folder))
			return "There is no folder " + folder + ".";
		var path = Path.Combine(folder, file);
		try
			{
			// Reading the terrain and writing the file share the try. Only the listed exception
			// kinds become a message; any other passes on.
			var (width, height, pixels) = _terrain.Heightmap();
			File.WriteAllBytes(path, TerrainImages.WritePng(width, height, pixels));
			}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or ArgumentException or NotSupportedException)
			{
			Console.Error.WriteLine("Cannot export the heightmap: " + ex.Message);
			return "Cannot export the heightmap: " + ex.Message;
			}
		return "Exported the heightmap as " + path + ".";
		}
	}
