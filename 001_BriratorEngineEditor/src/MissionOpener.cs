using Brirator.Engine.Content;
using Brirator.Engine.Numerics;
using Brirator.Engine.Shell;
using DorbeVia.Core.Data.File.Dat.Sim;
using DorbeVia.Core.Data.File.Msn;

namespace Brirator.Engine.Editor
{
    /// <summary>
    /// Opening a .MSN in the tool through <see cref="MissionFileLaunch"/>, with one difference: the
    /// opened document's generation keeps the theater and variant words from being overwritten,
    /// unless the squad's player machine comes from the seed.
    /// </summary>
    internal static class MissionOpener
    {
        /// <summary>
        /// The theater word, kept from being overwritten in an opened document.
        /// </summary>
        public const int TheaterWord = 0;

        /// <summary>
        /// The variant word, kept from being overwritten in an opened document.
        /// </summary>
        public const int VariantWord = 9;

        /// <summary>
        /// Opens the .MSN <paramref name="name"/> in <paramref name="directory"/> through
        /// <see cref="MissionFileLaunch.Open"/>, then gives the opened document its own world.
        /// </summary>
        public static string Open(GameContent shellContent, string installRoot, string name,
            string directory, out MissionDocument document, out MissionSquad squad, out string failure)
        {
            // Both kinds of opening pass the lowest seed to the launch.
            string message = MissionFileLaunch.Open(shellContent, installRoot, name, directory, SimRandom.Lowest(),
                out document, out squad, out failure);
            // The launch's out values must be set first, because OwnWorld reads the opened
            // document and squad.
            document = OwnWorld(document, squad);
            return message;
        }

        /// <summary>
        /// Opens a mission held in memory — its .MSN and .TXT bytes and its zone — through
        /// <see cref="MissionFileLaunch.OpenNew"/>, then gives the opened document its own world.
        /// </summary>
        public static string OpenNew(GameContent shellContent, string installRoot, string name,
            byte[] msn, byte[] text, ZoneFiles zone, string directory,
            out MissionDocument document, out MissionSquad squad, out string failure)
        {
            string message = MissionFileLaunch.OpenNew(shellContent, installRoot, name, msn, text, zone,
                directory, SimRandom.Lowest(), out document, out squad, out failure);
            document = OwnWorld(document, squad);
            return message;
        }

        /// <summary>
        /// The opened document with a generation that does not overwrite <see cref="TheaterWord"/> and
        /// <see cref="VariantWord"/>; a document or squad that failed to open, or a squad whose player
        /// machine comes from the seed, keeps the document as opened.
        /// </summary>
        private static MissionDocument OwnWorld(MissionDocument opened, MissionSquad squad)
        {
            // A failed open leaves the null document in place for the caller, which reads the
            // failure text.
            if (opened == null || squad == null) return opened;

            // A player machine drawn from the seed keeps the generation as opened, overwrites
            // included.
            if (squad.PlayerMachine == PlayerMachineSource.FromSeed) return opened;

            // Only the generation is replaced; the mission and text carry over from the opened
            // document.
            return new MissionDocument(opened.Mission, opened.Text,
                opened.Generation.WithoutOverwrite(new[] { TheaterWord, VariantWord }));
        }
    }
}
