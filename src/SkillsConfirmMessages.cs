/*
 * Builds the fixed confirm-dialog text for Prestige and Rebirth, splicing in only the numbers
 * passed by the caller.
 */
namespace CyveTix
{
    // Confirm-dialog body text for Prestige and Rebirth.
    internal static class SkillsConfirmMessages
    {
        // nextRank = the Prestige rank this Prestige is taking the player to
        // (their current rank + 1), shown up-front so it's clear how far it
        // goes.
        internal static string PrestigeBody(int nextRank)
        {
            // nextRank is inserted without checks, so 3 reads "Prestige to rank 3?".
            return
                "Prestige to rank " + nextRank + "?\n\n" +
                "You will:\n" +
                "• Reset your Player Level to 0.\n" +
                "• Reset your Active Skill Points, and earn points again as you level.\n" +
                "• Reset your Talent Tree to 0.\n\n" +
                "Cost:\n" +
                "• 1 Trophy: Fader\n\n" +
                "Each Prestige rank adds +3 bonus attribute points on every 10-level " +
                "milestone when you climb back to 100.\n\n" +
                "This cannot be undone. Continue?";
        }

        /// <summary>
        /// Both costs are inserted as given, with no range check; a cost of 0 still prints its
        /// line.
        /// </summary>
        internal static string RebirthBody(int levelCost, int coinCost)
        {
            // Only exactly 1 takes the singular: 1 gives "1 Level", while 0 or 2 give "0 Levels"
            // or "2 Levels". Coins are always plural.
            string levelPart = levelCost.ToString() + (levelCost == 1 ? " Level" : " Levels");
            string coinPart = coinCost.ToString() + " Coins";
            return
                "Rebirth?\n\n" +
                "You will:\n" +
                "• Refund all spent Active Skill Points.\n" +
                "• Keep your Talent Tree points as they are.\n" +
                "• Keep your Prestige Rank (if you have one).\n\n" +
                "Cost:\n" +
                "• " + levelPart + "\n" +
                "• " + coinPart + "\n\n" +
                "This cannot be undone. Continue?";
        }
    }
}
