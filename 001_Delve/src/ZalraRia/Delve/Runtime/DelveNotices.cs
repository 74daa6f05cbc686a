/*
 * Sends server notices to players and builds localized duration text for them. Tell on a player
 * honours the Notify setting; Tell on a peer id only drops empty text. Both send through
 * CyribexServerNotices under one fixed id.
 */
using ZalraRia.Delve.Config;
using ZalraRia.Delve.Engine;
using ZalraRia.Delve.Localization;
using ZalraRia.Cyribex.Crucible;

namespace ZalraRia.Delve.Runtime
{
    public static class DelveNotices
    {
        public static bool On
        {
            get { return Plugin.Settings != null && Plugin.Settings.Get<bool>(DelveSettings.Notices.Notify); }
        }

        public static string Duration(ClockKind clock, int units)
        {
            (string key, int count) = NoticeText.Duration(clock, units);
            // Keys "days_one" and "hours_one" with a count of 1 take the plain text. Any other key
            // or count is formatted with the count, so a count of 3 goes through ServerFormat with
            // 3.
            if (count != 1 || (key != "days_one" && key != "hours_one"))
                return DelveText.ServerFormat(key, new object[] { count });
            return DelveText.ServerText(key);
        }

        public static bool Tell(DelvePlayer player, string text, ServerNoticePlacement placement = ServerNoticePlacement.BottomLeft) =>
            On && Tell(player.Uid, text, placement);

        public static bool Tell(long peer, string text, ServerNoticePlacement placement = ServerNoticePlacement.BottomLeft) =>
            !string.IsNullOrEmpty(text)
                && CyribexServerNotices.TrySend("com.cyribex.delve", peer, text, placement);
    }
}
