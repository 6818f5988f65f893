using System.Collections.Generic;
using System.Linq;
using DorbeVia.Core.Data.File.Msn;
using Brirator.Engine.Content;
using Brirator.Engine.World;
namespace Brirator.Engine.Editor;
/// <summary>
/// The spoken text of a mission's messages, read through <see cref="SquadMessages.LoadCommand"/> and kept per file.
/// </summary>
internal sealed class TriggerMessages
	{
	/// <summary>The layout header word that picks the messages file.</summary>
	const int TrainingWord = 4;
	readonly GameContent _content;
	/// <summary>
	/// Whatever LoadCommand returns is kept, null too, so each number is loaded at most once.
	/// </summary>
	readonly Dictionary<int, SquadMessages> _loaded = [];
	public TriggerMessages(GameContent content) => _content = content;

	/// <summary>Which messages file a mission's layout picks; 0 without a header.</summary>
	public static int TrainingNumber(MissionLayout layout) => layout.Header?.Words[TrainingWord] ?? 0;

	/// <summary>The file's resource name, for the panel to quote.</summary>
	public static string FileName(int training) => SquadMessages.CommandResourceName(training);

	/// <summary>The <see cref="TrainingNumber">messages file</see>, loaded once and kept.</summary>
	public SquadMessages For(int training)
		{
		if (!_loaded.TryGetValue(training, out var loaded))
			_loaded[training] = loaded = SquadMessages.LoadCommand(_content, training);
		return loaded;
		}

	/// <summary>One instruction's quoted lines joined, or null when the file does not carry that instruction.</summary>
	public string Text(int training, int id) =>
		For(training)?.Instruction(id) is { Count: > 0 } lines
			? string.Join(" ", lines.Select(static entry => entry.Text))
			: null;
	}
