using System;
using System.IO;
using System.Linq;
using DorbeVia.Core.Data.File.Msn.Script;

namespace DorbeVia.Core.Io.Transform.Common
{
	/// <summary>script.dat: the 20-byte header, then each block in <see cref="ScriptDat"/>'s section
	/// order, a little-endian word counting its entries and then the entries. A waypoint group and
	/// the objective text references are counted the same way; the other entries have a fixed size:
	/// a coordinate three ints, a heading one word, a trigger area three words, and the rest the
	/// words of their mission record from word 3 on (an objective, after its condition).</summary>
	public class ScriptDatTransformer : ByteTransformer<ScriptDat>
	{
		private const int ActionWords = 41 - 3;
		private const int TimerWords = 15 - 3;
		private const int MechWords = 72 - 3;
		private const int FlyerWords = 51 - 3;
		private const int BaseWords = 31 - 3;
		private const int OrderWords = 11 - 3;
		private const int GroupWords = 82 - 3;
		private const int ObjectiveWords = 29 - 1;

		/// <summary>Null for bytes that end before the last block does.</summary>
		public override ScriptDat Parse(byte[] inputArray)
		{
			SetBytes(inputArray);
			try
			{
				return new ScriptDat
				{
					HeaderBytes = Enumerable.Range(0, ScriptDat.HeaderSize).Select(_ => IndexByte()).ToArray(),
					Coordinates = Block(() => new ScriptCoordinate { X = IndexIntLE(), Y = IndexIntLE(), Z = IndexIntLE() }),
					Headings = Block(() => new ScriptHeading { Degrees = IndexShortLE() }),
					WaypointGroups = Block(() => new ScriptWaypointGroup { Waypoints = IndexShortLEArray(IndexShortLE()) }),
					TriggerAreas = Block(() => new ScriptTriggerArea
						{ Shape = IndexShortLE(), PointRef = IndexShortLE(), SecondPointOrRadius = IndexShortLE() }),
					Actions = Block(() => new ScriptAction { Words = IndexShortLEArray(ActionWords) }),
					ActionTimers = Block(() => new ScriptActionTimer { Words = IndexShortLEArray(TimerWords) }),
					Mechs = Block(() => new ScriptMechRecord { Words = IndexShortLEArray(MechWords) }),
					Flyers = Block(() => new ScriptFlyerRecord { Words = IndexShortLEArray(FlyerWords) }),
					Bases = Block(() => new ScriptBaseRecord { Words = IndexShortLEArray(BaseWords) }),
					Orders = Block(() => new ScriptOrder { Words = IndexShortLEArray(OrderWords) }),
					Groups = Block(() => new ScriptGroup { Words = IndexShortLEArray(GroupWords) }),
					Objectives = Block(() => new ScriptObjective { Words = IndexShortLEArray(ObjectiveWords) }),
					ObjectiveTextRefs = IndexShortLEArray(IndexShortLE()),
				};
			}
			catch (Exception e) when (e is ArgumentOutOfRangeException or IndexOutOfRangeException)
			{
				return null;
			}
		}

		public override byte[] Write(ScriptDat source)
		{
			using var stream = new MemoryStream();
			void Put(byte[] bytes) => stream.Write(bytes, 0, bytes.Length);
			void Words(short[] words) { foreach (var word in words) Put(WriteShortLE(word)); }
			void Block<T>(T[] entries, Action<T> write)
			{
				Put(WriteShortLE((short)entries.Length));
				foreach (var entry in entries) write(entry);
			}

			Put(source.HeaderBytes);
			Block(source.Coordinates, c => { Put(WriteIntLE(c.X)); Put(WriteIntLE(c.Y)); Put(WriteIntLE(c.Z)); });
			Block(source.Headings, h => Put(WriteShortLE(h.Degrees)));
			Block(source.WaypointGroups, g => { Put(WriteShortLE((short)g.Waypoints.Length)); Words(g.Waypoints); });
			Block(source.TriggerAreas, a => Words([a.Shape, a.PointRef, a.SecondPointOrRadius]));
			Block(source.Actions, a => Words(a.Words));
			Block(source.ActionTimers, t => Words(t.Words));
			Block(source.Mechs, m => Words(m.Words));
			Block(source.Flyers, f => Words(f.Words));
			Block(source.Bases, b => Words(b.Words));
			Block(source.Orders, o => Words(o.Words));
			Block(source.Groups, g => Words(g.Words));
			Block(source.Objectives, o => Words(o.Words));
			Put(WriteShortLE((short)source.ObjectiveTextRefs.Length));
			Words(source.ObjectiveTextRefs);
			return stream.ToArray();
		}

		private T[] Block<T>(Func<T> read)
		{
			var entries = new T[IndexShortLE()];
			for (var i = 0; i < entries.Length; i++)
				entries[i] = read();
			return entries;
		}
	}
}
