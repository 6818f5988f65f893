using DorbeVia.Core.Data.File.Cfg;

namespace DorbeVia.Core.Io.Transform.Common
{
	/// <summary>Round-trips <c>Prefs.cfg</c> byte for byte: writing the unmodified array reproduces
	/// the file that was read (Dev Guide §5.14.22).</summary>
	public class PrefsTransformer : ByteTransformer<Prefs>
	{
		public override Prefs Parse(byte[] bytes)
			=> bytes == null || bytes.Length < 54
				? null : new Prefs { Options = (byte[])bytes.Clone() };

		public override byte[] Write(Prefs source) => (byte[])source.Options.Clone();
	}
}
