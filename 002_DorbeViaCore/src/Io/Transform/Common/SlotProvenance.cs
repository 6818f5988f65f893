using System.Collections.Generic;
using System.Linq;

namespace DorbeVia.Core.Io.Transform.Common
{
	/// <summary>What is known about one record slot's words: for each word, the record
	/// that supplied it, an unknown origin, or the command string carried by a Link (Dev Guide
	/// §7.2.3). The whole record originates from <see cref="Created">a template copy</see>,
	/// a <see cref="Merged">merge into the slot</see>, or nothing at all.</summary>
	public sealed class SlotProvenance
	{
		private const int RouteListWord = 4;              // a Flight's route-command string
		private readonly WordSource[] _words;             // one entry per word of the row width
		private readonly List<MsnRecordId> _merged = [];  // records merged into the slot, in order
		private readonly List<TemplateCopy> _copies = []; // every template record copied in

		internal SlotProvenance(
			int block, int index, MsnRecordId created, WordSource[] words)
		{
			Block = block;
			Index = index;
			Created = created;
			// The array is kept, not copied, so SetWord writes into the caller's array.
			_words = words;
		}

		/// <summary>The block the slot is in.</summary>
		public int Block { get; }

		/// <summary>The slot's one-based index within that block.</summary>
		public int Index { get; }

		/// <summary>The template record the slot was originally copied from — or
		/// <see cref="MsnRecordId.None"/> when the game itself creates it (Dev Guide §5.7).</summary>
		public MsnRecordId Created { get; }

		/// <summary>Records merged into the slot, in application order (Dev Guide §§5.8, 7.2.8).
		/// Empty for most slots.</summary>
		public IReadOnlyList<MsnRecordId> Merged => _merged;

		/// <summary>All template copies behind the slot, including the copies the merges perform
		/// (Dev Guide §§5.7, 5.8, 7.4): <see cref="Created"/> first, then each contribution.</summary>
		public IReadOnlyList<TemplateCopy> TemplateCopies => _copies;

		/// <summary>Traces one word of the slot. A Flight's route list is the Link's command
		/// string, whichever the slot's row.</summary>
		public WordSource Word(int word)
		{
			// Row 8 records are Flights. Any word index past the route list is clamped to it, so
			// word 6 traces the same source as word 4. Negative indexes are not clamped and still
			// throw.
			if (Created.Row == 8)
			{
				word = System.Math.Min(word, RouteListWord);
			}
			if (word < 0 || word >= _words.Length)
			{
				throw new System.ArgumentOutOfRangeException(nameof(word), word,
					$"A row-{Created.Row} record has {_words.Length} words.");
			}
			return _words[word];
		}

		/// <summary>Every record that supplies any word of the slot, distinct in first-seen order.</summary>
		public IEnumerable<MsnRecordId> Suppliers => _words.Select(word => word.Record).Distinct();

		internal int WordCount => _words.Length;
		/// <summary>
		/// WordAt and SetWord take raw indexes, with no Flight clamping and no range message.
		/// </summary>
		internal WordSource WordAt(int word) => _words[word];
		internal void SetWord(int word, WordSource source) => _words[word] = source;
		internal void AddCopies(IEnumerable<TemplateCopy> copies) => _copies.AddRange(copies);

		internal void AddMerge(MsnRecordId record, IEnumerable<TemplateCopy> copies)
		{
			// The record and its copies are added together, so merges appear in TemplateCopies in
			// the same order as in Merged.
			_merged.Add(record);
			_copies.AddRange(copies);
		}
	}
}
