/*
 * Converts a mission string table between bytes and MissionStringFile. The layout is a
 * little-endian short entry count, then for each entry four shorts (id, condition ref, parent ref,
 * text length) followed by that many text bytes. Parse walks this with the base reader's cursor,
 * and Write emits the same layout into a memory stream.
 */
using DorbeVia.Core.Data.File.Msn;
using System;
using System.IO;
using System.Text;

namespace DorbeVia.Core.Io.Transform.Common
{
	public class MissionStringFileTransformer : ByteTransformer<MissionStringFile>
	{
		public override MissionStringFile Parse(byte[] inputArray)
		{
			SetBytes(inputArray);

			var retData = new MissionStringFile();
			// The first short is the entry count, and the array is sized from it before any entry
			// is read.
			var strings = new MissionStringFile.StringEntry[IndexShortLE()];
			for (int i = 0; i < strings.Length; i++)
			{
				var newGuid = IndexShortLE();
				var cNum = IndexShortLE();
				var pNum = IndexShortLE();
				var dLen = IndexShortLE();
				strings[i] = retData.CreateEntry(newGuid, cNum, pNum, dLen,
				IndexString(dLen));
			}
			retData.Strings = strings;
			return retData;
		}
		public override byte[] Write(MissionStringFile source)
		{
			var stringArr = source?.Strings;
			if (stringArr == null)
				return null;

			using var outStream = new System.IO.MemoryStream();

			void outatabyte(byte[] bytes)
			{
				outStream.Write(bytes, 0, bytes.Length);
			}

			outatabyte(WriteShortLE((System.Int16)stringArr.Length));

			foreach (var a in stringArr)
			{
				// Val is encoded as Latin-1 before its length is written, so the length field
				// counts bytes. A null Val writes length zero and no text.
				var tmpValBytes = Encoding.Latin1.GetBytes(a.Val ?? string.Empty);
				outatabyte(WriteShortLE(a.Guid));
				outatabyte(WriteShortLE(a.ConditionRef));
				outatabyte(WriteShortLE(a.ParentRef));
				outatabyte(WriteShortLE((System.Int16)tmpValBytes.Length));
				outatabyte(tmpValBytes);
			}

			return outStream.ToArray();
		}
	}
}
