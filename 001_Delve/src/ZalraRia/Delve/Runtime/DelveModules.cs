/*
 * Holds the process-wide decision about which Delve modules step aside for other installed mods,
 * and answers whether the product, a module or a dungeon kind should run. Decide builds that
 * decision from the loaded plugin list and two other mods' config files. Active and Tick read it,
 * and Reset clears it together with the once-only notice flags so that a later Decide starts
 * fresh.
 */
using System.IO;
using System.Linq;
using ZalraRia.Delve.Config;
using ZalraRia.Delve.Conversion;
using ZalraRia.Delve.Engine;
using ZalraRia.Delve.Integration;
using ZalraRia.Cyribex.Crucible;
using CruciblePlugin = ZalraRia.Cyribex.Crucible.Plugin;

namespace ZalraRia.Delve.Runtime
{
    /// <summary>The methodology: mods coexist, the user picks the winner, losers help or step aside.</summary>
    public static class DelveModules
    {
        /// <summary>
        /// Null until Decide runs, and again after Reset.
        /// </summary>
        static ModuleStepAsideDecision stepAside;
        /// <summary>
        /// Session generation that last got the server-only idle notice; -1 means none has been
        /// logged yet.
        /// </summary>
        static long idleNoticedSession = -1;
        /// <summary>
        /// True once the step-aside notices have been reported to Crucible; cleared by Reset.
        /// </summary>
        static bool reported;

        /// <summary>
        /// Before Decide or after Reset, the answer comes from a decision built with no installed
        /// plugins and unknown switches.
        /// </summary>
        public static ModuleStepAsideDecision StepAside => stepAside ?? ModuleStepAside.Decide(new string[0], SourceSwitches.Unknown);

        /// <summary>Decides once, at startup: which installed mod's chat switches win, and the step-aside decision from them.</summary>
        public static void Decide(CyribexLog log)
        {
            // Declares the source mods only when this guid has no declaration yet, so calling
            // Decide again does not declare them twice.
            if (!CruciblePlugin.Services.StepAside.Declared(Plugin.Guid).Any())
                CyribexStepAside.Declare(Plugin.Guid, Plugin.Name, ModuleStepAside.Sources.Select(s => new SourceMod(s.Guid, s.Name)));
            // A missing or unreadable file reaches SourceSwitches.Read as null.
            SourceSwitches switches = SourceSwitches.Read(ReadConfig(SourceImport.FileName(ImportSource.ValheimAdminTool)), ReadConfig(SourceImport.FileName(ImportSource.EliteCreaturesReborn)));
            stepAside = ModuleStepAside.Decide(BepInEx.Bootstrap.Chainloader.PluginInfos.Keys, switches);
            foreach (StepAsideNotice notice in stepAside.Notices)
                log.Info($"Delve {notice.Module.ToString().ToLowerInvariant()} module steps aside: {notice.SourceName} is installed.");
        }

        /// <summary>Whether Crucible's rules let this product act on this machine, and if not, why.</summary>
        public static bool ProductActive(out ConfigBlockReason reason)
        {
            // SaveNotReady stands when Plugin is not Ready, because the authority check is then
            // skipped; otherwise the authority's reason replaces it.
            reason = ConfigBlockReason.SaveNotReady;
            return Plugin.Ready && CyribexAuthority.ProductActive(Plugin.Guid, out reason);
        }

        /// <summary>Whether this module's machinery should run on this machine right now.</summary>
        public static bool Active(DelveModule module)
        {
            DelveConfig settings = Plugin.Settings;
            if (settings is null || !ProductActive(out ConfigBlockReason _) || StepAside.SteppedAside(module)) return false;
            // The Rooms module needs both its own switch and the general switch; other modules
            // need only the general one.
            if (module == DelveModule.Rooms && !settings.Get<bool>(DelveSettings.Rooms.Enabled)) return false;
            return settings.Get<bool>(DelveSettings.General.Enabled);
        }

        public static bool Active(DelveKind kind)
        {
            DelveConfig settings = Plugin.Settings;
            // A kind runs only when its module is active and the kind's own Enabled setting is on.
            return settings is not null && Active(ModuleStepAside.ModuleOf(kind)) && settings.Get<bool>(DelveSettings.Kind(kind).Enabled);
        }

        /// <summary>
        /// Session notices: the step-aside reports, and the diagnosed reason for doing nothing.
        /// Each is reported once.
        /// </summary>
        public static void Tick(CyribexLog log)
        {
            if (!Plugin.Ready) return;
            // Reporting waits until Decide has produced a decision, then happens once until Reset.
            if (!reported && stepAside is not null)
            {
                reported = true;
                foreach (StepAsideNotice notice in stepAside.Notices)
                    CyribexStepAside.ReportModule(Plugin.Guid, notice.Module.ToString().ToLowerInvariant(), new SourceMod(notice.SourceGuid, notice.SourceName), "delve", notice.Key);
            }
            SessionSnapshot session = CruciblePlugin.Session;
            // Logs at most once per session generation, only after the authority is ready and only
            // when the block reason is ServerOnly; other reasons stay silent.
            if (idleNoticedSession != session.Generation && session.AuthorityReady && !ProductActive(out ConfigBlockReason reason) && reason == ConfigBlockReason.ServerOnly)
            {
                idleNoticedSession = session.Generation;
                log.Debug(DelveText.Text("server_only_idle"));
            }
        }

        public static void Reset()
        {
            stepAside = null;
            reported = false;
            idleNoticedSession = -1;
        }

        static string ReadConfig(string fileName)
        {
            try
            {
                string path = Path.Combine(BepInEx.Paths.ConfigPath, fileName);
                return File.Exists(path) ? File.ReadAllText(path) : null;
            }
            catch (System.Exception)
            {
                // Any read failure is treated like an absent file, so Decide still completes.
                return null;
            }
        }
    }
}
