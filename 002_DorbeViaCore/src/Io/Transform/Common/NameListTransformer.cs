/*
 * Splits the input at every zero byte and keeps each non-empty trimmed piece, in file order. Write
 * always throws.
 */
using System;
using System.Collections.Generic;
using System.Text;
using DorbeVia.Core.Data.File;

namespace DorbeVia.Core.Io.Transform.Common
{
	/// <summary>Reads HERCEDIT's <c>object.nam</c>/<c>char.nam</c>: NUL-terminated ASCII mission
	/// entities, upper-cased and trimmed (Dev Guide §8.6.3). Read-only.</summary>
	public class NameListTransformer : ByteTransformer<NameList>
	{
		public override NameList Parse(byte[] inputArray)
		{
			if (inputArray == null)
			{
				return null;
			}
			List<string> names = [];
			var start = 0;
			for (var i = 0; i < inputArray.Length; i++)
			{
				if (inputArray[i] == 0)
				{
					var name = Encoding.ASCII.GetString(inputArray, start, i - start).Trim();
					// Consecutive NULs, or pieces that are only whitespace, give empty names and
					// are dropped.
					if (name.Length > 0)
					{
						names.Add(name.ToUpperInvariant());
					}
					// A name is taken only when its terminator is reached, so bytes after the last
					// NUL are discarded: "AB\0CD" yields only AB.
					start = i + 1;
				}
			}
			return new NameList { Names = names.ToArray() };
		}

		public override byte[] Write(NameList source)
			=> throw new NotSupportedException(
				"NameListTransformer is read-only: the parse drops the files' trailing newline and their case.");
	}
}
