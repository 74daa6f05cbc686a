using System.Collections.Generic;

namespace ZalraRia.Delve.Regrow
{
    /// <summary>Who has been told where a dungeon is, and where they were last told.</summary>
    public sealed class WelcomeMemory
    {
        /// what the player was last told, so standing still says nothing again
        private readonly Dictionary<long, (string Site, int Stage)> told = new Dictionary<long, (string, int)>();

        /// whether a welcome for the player's current place is due, and records it; another site, or a later stage of the same one, is due again
        public bool Enter(long player, string site, int stage)
        {
            // Repeats and earlier stages of the same site are silent; a different site or a higher
            // stage is announced and overwrites the record.
            if (this.told.TryGetValue(player, out (string Site, int Stage) at) && at.Site == site && stage <= at.Stage)
            {
                return false;
            }

            this.told[player] = (site, stage);
            return true;
        }

        /// the dungeon a player was last told about, or null when they were told of none
        public string SiteOf(long player)
        {
            // Null also results for a player removed by Leave.
            return this.told.TryGetValue(player, out (string Site, int Stage) at) ? at.Site : null;
        }

        /// forgets the player, so their next entry is welcomed again
        public void Leave(long player)
        {
            this.told.Remove(player);
        }

        /// who was told something
        public IEnumerable<long> Players => this.told.Keys;
    }
}
