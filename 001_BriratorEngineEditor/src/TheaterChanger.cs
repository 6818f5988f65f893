using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DorbeVia.Core.Data.File.Msn;
using Brirator.Engine.Content;
using Brirator.Engine.Scene;
using Brirator.Engine.World;
namespace Brirator.Engine.Editor;
/// <summary>
/// The two header words, theater and time of day, that a campaign stage or a launch otherwise decides. When one does,
/// <see cref="WhyTheaterFixed"/> and <see cref="WhyTimeFixed"/> say so.
/// </summary>
internal sealed class TheaterChanger
	{
	readonly MissionDocument _source;
	readonly MissionScene _scene;
	readonly MissionIndex _index;
	readonly EditHistory _history;
	readonly SceneSync _sync;
	(int Word, short Value)? _requested;
	public TheaterChanger(MissionDocument source, MissionScene scene, MissionIndex index, EditHistory history, SceneSync sync)
		{
		_source = source;
		_scene = scene;
		_index = index;
		_history = history;
		_sync = sync;
		}

	/// <summary>Raised after a header change put new data in the scene.</summary>
	public event Action WorldChanged;

	public int Theater => _source.LaunchHeader[0];

	/// <summary>Whether the terrain is its night variant.</summary>
	public bool Night => Variant != 0;

	public int Variant => _source.LaunchHeader[9];

	/// <summary>Why the campaign stage sets the theater, or null if the editor does.</summary>
	public string WhyTheaterFixed => _source.Generation.Header[0].HasValue ? "The campaign stage sets the theater." : null;

	/// <summary>Why the launch sets the time of day, or null if the editor does.</summary>
	public string WhyTimeFixed => _source.Generation.Header[9].HasValue ? "The launch sets the time of day." : null;

	public string Failure { get; private set; }

	/// <summary>
	/// A request only stores the change, and RunRequest applies it. A later request of either kind
	/// replaces an earlier one that has not run.
	/// </summary>
	public void RequestTheater(int theater) => _requested = (0, (short)theater);
	/// <summary>
	/// Night is written as variant 1, day as 0, while Night reads any nonzero variant as night.
	/// </summary>
	public void RequestNight(bool night) => _requested = (9, (short)(night ? 1 : 0));

	public void RunRequest()
		{
		if (_requested is not { } request)
			return;
		_requested = null;
		// Null after a success or an edit that changed nothing, so an old failure does not stay.
		Failure = Set(request.Word, request.Value);
		}

	string Set(int word, short value)
		{
		var why = word == 0 ? WhyTheaterFixed : WhyTimeFixed;
		if (why != null)
			return why;
		if ((word == 0 ? Theater : Variant) == value)
			return null; // No edit to record, and none to do.
		var mission = _source;
		MsnEdit found;
		try
			{
			// Its refusal becomes the failure, and nothing has changed yet.
			found = mission.SetHeaderWord(word, value);
			}
		catch (InvalidOperationException ex)
			{
			return ex.Message;
			}
		try
			{
			Reload();
			}
		catch (Exception ex) when (ex is FileNotFoundException or InvalidDataException or ArgumentOutOfRangeException)
			{
			// The editor's own view changed already; put it back with it.
			mission.Undo(found);
			Reload();
			_sync.Sync();
			return ex.Message;
			}
		// Recorded only after the scene reloaded, so the history never holds a change that was
		// rolled back.
		_sync.Sync();
		_history.Record(new WorldEdit(this, found));
		return null;
		}

	/// <summary>Builds the scene for the mission as it now reads, on the theater and time of day it reads them as.</summary>
	void Reload()
		{
		// Campaign objects and everything else; each in only one list.
		var objects = _index.Objects.Concat(_sync.Built).Distinct(ReferenceEqualityComparer.Instance).Cast<SceneObject>().ToList();
		// The object list has each object only once, by reference, even if it is both in the index
		// and built.
		_scene.ChangeTheater(Theater, Variant, objects);
		WorldChanged?.Invoke();
		}

	sealed record WorldEdit(TheaterChanger Changer, MsnEdit Change) : IEditorEdit
		{
		public void Undo()
			{
			// Same order as Set: the header, then the scene, then the sync.
			Changer._source.Undo(Change);
			Changer.Reload();
			Changer._sync.Sync();
			}

		public void Redo()
			{
			Changer._source.Redo(Change);
			Changer.Reload();
			Changer._sync.Sync();
			}
		}
	}
/// <summary>The panel's theater list, each named by its terrain bank.</summary>
internal static class TheaterNames
	{
	/// <summary>How many theaters there are.</summary>
	public const int Count = 5;
	/// <summary>
	/// The list index is the theater number, from 0 to Count - 1.
	/// </summary>
	public static IReadOnlyList<string> Labels(GameContent simulator) => Enumerable.Range(0, Count)
		.Select(theater =>
		{
			try
				{
				return $"{theater}: {TheaterDescriptor.Load(simulator, theater).TerrainBankName}";
				}
			// One without its terrain banks cannot stand there, so only its number is offered.
			catch (Exception ex) when (ex is FileNotFoundException or InvalidDataException)
				{
				return $"{theater}";
				}
			}).ToList();
	}
