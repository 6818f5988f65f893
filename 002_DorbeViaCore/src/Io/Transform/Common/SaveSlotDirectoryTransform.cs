using System.IO;
using DorbeVia.Core.Data.File.Sav;

namespace DorbeVia.Core.Io.Transform.Common
{
	/// <summary>Reads and writes a <c>.sav</c> slot directory: an int byte-length
	/// prefix, the slot count twice (user file tokens, then in-use savegame flags),
	/// and the counted file names — Dev Guide §5.12.2.</summary>
	/// <remarks>Reading returns <c>null</c> for input shorter than the length
	/// prefix plus a slot count — a directory too damaged for the game to trust. The
	/// token flags the game reads but never writes stay zero.</remarks>
	public class SaveSlotDirectoryTransform
		: ByteTransformer<SaveSlotDirectory>
	{
		public override SaveSlotDirectory Parse(byte[] inputArray)
		{
			// Six bytes is the four-byte length prefix plus the two-byte slot count.
			if (inputArray == null || inputArray.Length < 6)
			{
				return null;
			}
			SetBytes(inputArray);
			var directory = new SaveSlotDirectory
			{
				StoredLength = IndexIntLE()
			};
			int slotCount = IndexShortLE();
			for (int i = 0; i < slotCount; i++)
			{
				var entry = new SaveSlotEntry
				{
					FileName = IndexCountedString()
				};
				// Each file name is followed by one flag byte, which is read and discarded.
				IndexByte();  // the token flag, always zero
				directory.Slots.Add(entry);
			}
			// Labels and in-use flags fill slots by position. With fewer flags than slots, the
			// remaining slots get nothing from this section.
			int flagCount = IndexShortLE();
			for (int i = 0; i < flagCount; i++)
			{
				string label = IndexCountedString();
				byte flag = IndexByte();
				if (i >= directory.Slots.Count)
				{
					// A flag count above the slot count: a new entry is added to
					// carry the surplus flag pair.
					directory.Slots.Add(new SaveSlotEntry());
				}
				directory.Slots[i].Label = label;
				directory.Slots[i].InUse = flag != 0;
			}
			return directory;
		}

		public override byte[] Write(SaveSlotDirectory data)
		{
			using var body = new MemoryStream();
			void Emit(byte[] bytes) => body.Write(bytes, 0, bytes.Length);
			// Both sections are written with the slot count, one entry per slot in each.
			Emit(WriteShortLE((short)data.Slots.Count));
			foreach (SaveSlotEntry entry in data.Slots)
			{
				Emit(WriteCountedString(entry.FileName));
				body.WriteByte(0);
			}
			Emit(WriteShortLE((short)data.Slots.Count));
			foreach (SaveSlotEntry entry in data.Slots)
			{
				Emit(WriteCountedString(entry.Label));
				body.WriteByte(entry.InUse ? (byte)1 : (byte)0);
			}
			// The game stores the byte length of the body.
			using var result = new MemoryStream();
			// The prefix counts only the body, not its own four bytes.
			result.Write(WriteIntLE((int)body.Length));
			body.Position = 0;
			body.CopyTo(result);
			return result.ToArray();
		}

		/// <summary>A count-prefixed C-string: zero count is an empty string,
		/// otherwise the length includes the terminating NUL.</summary>
		private string IndexCountedString()
		{
			// A count of zero or below reads no bytes.
			short length = IndexShortLE();
			return length > 0
				? IndexString(length).TrimEnd('\0')
				: string.Empty;
		}

		private byte[] WriteCountedString(string value)
		{
			using var output = new MemoryStream();
			// The count includes the trailing NUL, so "AB" is written as 3, 'A', 'B', 0, and an
			// empty string as 1, 0. Each char becomes one byte.
			byte[] length = WriteShortLE((short)(value.Length + 1));
			output.Write(length, 0, length.Length);
			foreach (char c in value)
			{
				output.WriteByte((byte)c);
			}
			output.WriteByte(0);
			return output.ToArray();
		}
	}
}
