/*
 * Parses operator commands that arrive through a published capability function and answers each
 * one with tab-separated text lines. Run checks that the plugin, engine, config and server are
 * ready. It then splits the arguments into known key=value options and positional values and
 * dispatches on the operation name: status reports, site listings, a per-kind dry-run config
 * write, reset requests or a surface scan. Replies pass through Done, which caps them at 4096
 * lines, and Line, which flattens tabs and line breaks inside fields. A false result with no lines
 * means the command was not handled, whether from bad input or an unready server.
 */
using BepInEx.Configuration;
using ZalraRia.Delve.Config;
using ZalraRia.Delve.Engine;
using ZalraRia.Delve.Surface;
using ZalraRia.Cyribex.Contracts;
using ZalraRia.Cyribex.Crucible;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
namespace ZalraRia.Delve.Runtime
{
    /// <summary>Operator commands published as a capability; they answer only while the plugin is ready and running on the server.</summary>
    public static class DelveAdmin
    {
        /// <summary>
        /// Only these keys become options. Any other "key=value" argument stays positional, so in
        /// most operations it breaks the expected positional count and the call is refused.
        /// </summary>
        private static readonly string[] OptionKeys = { "from", "caller", "platform", "version" };
        /// <summary>
        /// Shared refusal value returned for every invalid, unknown or unready case, so a caller
        /// cannot tell those cases apart.
        /// </summary>
        private static readonly Tuple<bool, IReadOnlyList<string>> Unhandled = Tuple.Create(false, (IReadOnlyList<string>)Array.Empty<string>());
        /// <summary>
        /// Registers Run under the admin contract version; the delegate type here is the signature
        /// consumers must ask for.
        /// </summary>
        public static void Publish(ProductRegistration registration)
            => registration.AddCapability<Func<string, IReadOnlyList<string>, Tuple<bool, IReadOnlyList<string>>>>(
                "cyribex.delve.admin", DelveAdminContract.ContractVersion, Run);
        public static Tuple<bool, IReadOnlyList<string>> Run(string operation, IReadOnlyList<string> arguments)
        {
            DelveEngine engine = Plugin.Engine;
            DelveConfig settings = Plugin.Settings;
            ZNet net = ZNet.instance;
            // One null argument, or any unready piece of the server, rejects the whole call before
            // parsing. Engine, settings and ZNet are read once into locals so every later step
            // uses the same instances.
            if (operation == null || arguments == null || arguments.Any(a => a == null) ||
                !Plugin.Ready || engine == null || settings == null || !engine.Running || net == null || !net.IsServer()) return Unhandled;
            Dictionary<string, string> options = new Dictionary<string, string>(StringComparer.Ordinal);
            List<string> positional = new List<string>();
            foreach (string argument in arguments)
            {
                // Splitting happens at the first '=', so "from=3" becomes an option. "=x"
                // (separator at 0) and "a=b" with an unknown key stay positional. A repeated key
                // keeps its last value.
                int separator = argument.IndexOf('=');
                if (separator > 0 && Array.IndexOf(OptionKeys, argument.Substring(0, separator)) >= 0) options[argument.Substring(0, separator)] = argument.Substring(separator + 1);
                else positional.Add(argument);
            }
            // NumberStyles.None accepts bare digits only, so "from=-1" or "from= 2" fall back to
            // 0. The value is how many output lines to skip for paging: with 250 sites, from=100
            // returns the last 150 lines.
            int from = options.TryGetValue("from", out string raw) && int.TryParse(raw, NumberStyles.None, CultureInfo.InvariantCulture, out int parsed) ? parsed : 0;
            ZNetPeer peer = null;
            // When a caller uid is given, it must name a connected peer or the call is refused;
            // without it, peer stays null and the command acts for the local host.
            if (options.TryGetValue("caller", out string caller))
            {
                if (!long.TryParse(caller, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out long uid) ||
                    (peer = net.GetPeer(uid)) == null) return Unhandled;
            }
            switch (operation)
            {
                case "status": return Done(Status(engine, settings));
                // Clean is applied to each stored action so each one stays on a single output
                // line.
                case "actions": return Done(engine.Status.LastActions.Select(Clean));
                case "dry_run":
                    // Requires exactly a kind name and the literal "on" or "off". The optional
                    // version option lets the write be refused if the config changed since the
                    // caller read it.
                    if (positional.Count != 2 || !TryKind(positional[0], out DelveKind toggled) || positional[1] != "on" && positional[1] != "off") return Unhandled;
                    return Done(new[] { WriteDryRun(settings, toggled, positional[1] == "on", options.TryGetValue("version", out string version) ? version : null) });
                case "request":
                {
                    List<DelveKind> kinds = new List<DelveKind>();
                    foreach (string text in positional)
                        if (!TryKind(text, out DelveKind kind)) return Unhandled; else kinds.Add(kind);
                    if (kinds.Count == 0) return Unhandled;
                    // The verdict reflects the caller's lock state, and the engine is told to skip
                    // only when it is Allowed.
                    RegenerateVerdict verdict = settings.RegenerateFor(true, Locked(peer));
                    bool skip = verdict == RegenerateVerdict.Allowed;
                    // Inactive kinds are filtered out before Request, while ConsiderClaimClear
                    // still receives the full list along with the accepted subset. The reply looks
                    // like "requested", the verdict, then each accepted kind.
                    IReadOnlyList<DelveKind> accepted = engine.Request(kinds.Where(engine.Active), skip);
                    engine.ConsiderClaimClear(kinds, accepted, skip);
                    return Done(new[] { Line(new[] { "requested", verdict.ToString() }.Concat(accepted.Select(k => k.ToString()))) });
                }
                case "sites":
                    if (!TryXz(positional, out float x, out float z)) return Unhandled;
                    // Each site line holds kind, id, generator, a pending flag (requested or
                    // evaluation pending), a due flag, remaining time or empty, clock, horizontal
                    // distance, and a dry-run flag. Distance ignores height: an entrance at (3,4)
                    // queried from (0,0) gives "5". Paging by from is applied after formatting.
                    return Done(engine.DungeonSites()
                        .Select(s => Line("site", s.Kind.ToString(), s.Id, s.Generator, Bit(s.Requested || s.EvaluationPending), Bit(s.Due),
                            s.Remaining.HasValue ? R(s.Remaining.Value) : "", s.Clock.ToString(),
                            R(Math.Sqrt(Math.Pow(s.Entrance.X - (double)x, 2) + Math.Pow(s.Entrance.Z - (double)z, 2))), Bit(s.DryRun))).Skip(from));
                case "nature":
                    if (!TryXz(positional, out float naturalX, out float naturalZ)) return Unhandled;
                    // Same column layout for world sites, with every timing field taken from the
                    // site's Timing.
                    return Done(engine.WorldSites()
                        .Select(s => Line("site", s.Kind.ToString(), s.Id, s.Prefab,
                            Bit(s.Timing.RegenerateNow), Bit(s.Timing.Due), s.Timing.DueIn.HasValue ? R(s.Timing.DueIn.Value) : "",
                            s.Timing.Clock.ToString(), R(Math.Sqrt(Math.Pow(s.Position.X - (double)naturalX, 2) + Math.Pow(s.Position.Z - (double)naturalZ, 2))), Bit(s.Timing.DryRun))).Skip(from));
                case "nearest":
                    // A remote caller must also supply platform, which Nearest compares against
                    // the peer socket's host name.
                    if (!TryXz(positional, out float nearX, out float nearZ) || peer != null && !options.ContainsKey("platform")) return Unhandled;
                    return Done(new[] { Nearest(engine, settings, net, nearX, nearZ, peer, peer != null ? options["platform"] : "") });
                case "surface_nature":
                case "surface_resources":
                {
                    // Unlike the site queries, this takes a full 3D point; the fourth positional
                    // value is passed to DelveSurface.Begin unchanged.
                    if (positional.Count != 4 || !Float(positional[0], out float sx) || !Float(positional[1], out float sy) ||
                        !Float(positional[2], out float sz)) return Unhandled;
                    return Done(DelveSurface.Begin(new Vector3(sx, sy, sz),
                        operation == "surface_nature" ? SurfaceScope.Nature : SurfaceScope.Resources,
                        peer != null ? peer.m_uid : ZNet.GetUID(), positional[3],
                        peer == null ? line => Console.instance?.Print(line) : null));
                }
            }
            return Unhandled;
        }

        /// <summary>
        /// Yields one version line, then one line per DelveKind in enum order. The kind lines carry
        /// configured dry-run, whether a report exists, tracked, waiting, deferred, acted, the
        /// summed blocked counts, clock delay, clock kind, the engine's effective dry-run, active,
        /// and the note. A missing report gives zeros and an empty note.
        /// </summary>
        private static IEnumerable<string> Status(DelveEngine engine, DelveConfig settings)
        {
            yield return Line("version", Version(settings));
            foreach (DelveKind kind in Enum.GetValues(typeof(DelveKind)))
            {
                KindReport report = engine.Status.Get(kind);
                (ClockKind Clock, double Delay) clock = engine.ClockOf(kind);
                yield return Line("kind", kind.ToString(), Bit(settings.Get<bool>(DelveSettings.Kind(kind).DryRun)), Bit(report != null),
                    I(report?.Tracked ?? 0), I(report?.Waiting ?? 0), I(report?.Deferred ?? 0), I(report?.Acted ?? 0),
                    I(report == null ? 0 : report.Blocked.Values.Sum()), R(clock.Delay), clock.Clock.ToString(), Bit(engine.DryRun(kind)), Bit(engine.Active(kind)), report?.Note ?? "");
            }
        }

        /// <summary>
        /// Hex SHA-256 of the raw config file bytes followed by the DryRunAll value and each kind's
        /// boxed and typed dry-run values. The result changes when either the file on disk or the
        /// in-memory values change, and WriteDryRun compares against it to detect stale requests.
        /// </summary>
        private static string Version(DelveConfig settings)
        {
            string stable = "\n" + settings.Get<bool>(DelveSettings.General.DryRunAll) + "\n" +
                string.Join("\n", Enum.GetValues(typeof(DelveKind)).Cast<DelveKind>().Select(kind => settings.Entry(DelveSettings.Kind(kind).DryRun).BoxedValue + ":" + settings.Get<bool>(DelveSettings.Kind(kind).DryRun)));
            using (SHA256 hash = SHA256.Create())
            {
                byte[] bytes = ReadBounded(settings.File.ConfigFilePath).Concat(Encoding.UTF8.GetBytes(stable)).ToArray();
                return string.Concat(hash.ComputeHash(bytes).Select(value => value.ToString("x2", CultureInfo.InvariantCulture)));
            }
        }
        private static byte[] ReadBounded(string path)
        {
            // Refuses when the file or its directory is a reparse point. Any IOException
            // propagates to the caller of Version.
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0 ||
                (File.GetAttributes(Path.GetDirectoryName(path)) & FileAttributes.ReparsePoint) != 0) throw new IOException("LinkedConfig");
            using (FileStream input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                // The limit is checked against the reported length and again against the bytes
                // actually read, because the file is opened with write sharing and can grow during
                // the read.
                if (input.Length > 1048576) throw new IOException("ConfigTooLarge");
                using (MemoryStream output = new MemoryStream())
                {
                    byte[] buffer = new byte[4096];
                    for (int used = input.Read(buffer, 0, buffer.Length); used > 0; used = input.Read(buffer, 0, buffer.Length))
                    {
                        if (output.Length + used > 1048576) throw new IOException("ConfigTooLarge");
                        output.Write(buffer, 0, used);
                    }
                    return output.ToArray();
                }
            }
        }

        private static string WriteDryRun(DelveConfig settings, DelveKind kind, bool enabled, string version)
        {
            // Returns "stale", "saved", "unknown" or "failed". "unknown" means the atomic write
            // may have begun, so the file's state cannot be assumed.
            if (version != null && version != Version(settings)) return "stale";
            ConfigEntry<bool> entry = (ConfigEntry<bool>)settings.Entry(DelveSettings.Kind(kind).DryRun);
            IConversionTarget target = CyribexConversion.Target(settings.File);
            bool started = false;
            try
            {
                ConfigAmendResult result = CyribexConfig.AmendBatch("com.cyribex.delve", new ConfigEntryBase[] { entry }, () =>
                {
                    // The version is checked before and after the backup so that a change during
                    // the backup is still caught. started is set only after both checks pass.
                    if (version != null && version != Version(settings)) throw new InvalidOperationException("StaleDelveSource");
                    target.Backup();
                    if (version != null && version != Version(settings)) throw new InvalidOperationException("StaleDelveSource");
                    started = true;
                    target.WriteAtomic(new Dictionary<string, object> { [entry.Definition.Section + "." + entry.Definition.Key] = enabled });
                }, null);
                // Rereads the file with a fresh ConfigFile that does not save on bind. "saved"
                // requires the batch result, the live entry, the file and the settings getter to
                // all agree.
                bool durable = new BepInEx.Configuration.ConfigFile(settings.File.ConfigFilePath, false)
                    .Bind(entry.Definition, false, entry.Description).Value;
                return result.Applied && entry.Value == enabled && durable == enabled &&
                    settings.Get<bool>(DelveSettings.Kind(kind).DryRun) == enabled ? "saved" : started ? "unknown" : "failed";
            }
            catch (InvalidOperationException error) when (!started && error.Message == "StaleDelveSource") { return "stale"; }
            catch { return started ? "unknown" : "failed"; }
        }

        /// <summary>
        /// True when the Utility decision denies. Local calls are judged for the plugin itself;
        /// remote calls are judged for the peer's RPC.
        /// </summary>
        private static bool Locked(ZNetPeer peer)
            => peer == null ? !CyribexMischief.Decide("com.cyribex.delve", MischiefCategory.Utility).Allowed :
                !CyribexMischief.DecideForPeer(peer.m_rpc, MischiefCategory.Utility).Allowed;

        private static string Nearest(DelveEngine engine, DelveConfig settings, ZNet net,
            float x, float z, ZNetPeer peer, string platform)
        {
            // Captures session generation, RPC, socket, uid and character at request time so the
            // check passed to RequestDungeon can detect any later change.
            long generation = ZalraRia.Cyribex.Crucible.Plugin.Session.Generation;
            ZRpc rpc = peer?.m_rpc;
            ISocket socket = peer?.m_socket;
            long? peerUid = peer?.m_uid;
            ZDO character = peer == null ? Player.m_localPlayer?.GetComponent<ZNetView>()?.GetZDO() :
                ZDOMan.instance?.GetZDO(peer.m_characterID);
            // For a remote caller, the character must be owned by that peer and the socket host
            // name must equal the supplied platform.
            if (character == null || character.m_uid.IsNone() ||
                peer != null && (character.GetOwner() != peer.m_uid || socket == null || socket.GetHostName() != platform))
                return "position_unknown";
            // Picks the FullReset site with the smallest squared horizontal distance. Ties go to
            // the ordinally smaller id, so "a" comes before "b".
            DungeonSiteReport site = engine.DungeonSites().Where(s => s.Kind == DelveKind.FullReset)
                .OrderBy(s => Math.Pow(s.Entrance.X - (double)x, 2) + Math.Pow(s.Entrance.Z - (double)z, 2)).ThenBy(s => s.Id, StringComparer.Ordinal).FirstOrDefault();
            if (site == null) return "none";
            bool skip = settings.RegenerateFor(true, Locked(peer)) == RegenerateVerdict.Allowed;
            if (!engine.RequestDungeon(site.Id, skip, () =>
            {
                // Returns false if the server, session generation, engine or settings instance has
                // been replaced since the request.
                if (!ReferenceEquals(ZNet.instance, net) || !net.IsServer() || !ZalraRia.Cyribex.Crucible.Plugin.Session.AuthorityReady ||
                    ZalraRia.Cyribex.Crucible.Plugin.Session.Generation != generation || !ReferenceEquals(Plugin.Engine, engine) ||
                    !ReferenceEquals(Plugin.Settings, settings)) return false;
                // The peer must still be ready and connected, with the same RPC, socket, uid and
                // character, still listed among peers, and its platform must still be an admin.
                if (peer != null && !(peer.IsReady() && peer.m_rpc != null && peer.m_rpc.IsConnected() && peer.m_socket != null &&
                    ReferenceEquals(peer.m_rpc, rpc) && ReferenceEquals(peer.m_socket, socket) && peer.m_uid == peerUid &&
                    peer.m_characterID == character.m_uid && net.GetPeers().Any(p => ReferenceEquals(p, peer)) &&
                    peer.m_socket.GetHostName() == platform && net.IsAdmin(platform))) return false;
                ZDO current = peer == null ? Player.m_localPlayer?.GetComponent<ZNetView>()?.GetZDO() : ZDOMan.instance?.GetZDO(peer.m_characterID);
                if (!ReferenceEquals(current, character) || (peer != null && current.GetOwner() != peer.m_uid)) return false;
                // A reset that was queued without skipping stays allowed; one queued as Allowed is
                // allowed only while the verdict is still Allowed.
                return !skip || settings.RegenerateFor(true, Locked(peer)) == RegenerateVerdict.Allowed;
            })) return Line("refused", site.Id);
            return Line("queued", site.Generator, site.Id);
        }

        /// <summary>
        /// Truncates to 4096 lines after any paging has been applied.
        /// </summary>
        private static Tuple<bool, IReadOnlyList<string>> Done(IEnumerable<string> lines)
            => Tuple.Create(true, (IReadOnlyList<string>)lines.Take(4096).ToArray());
        private static bool TryKind(string text, out DelveKind kind)
        { kind = DelveKind.FullReset; return Enum.GetNames(typeof(DelveKind)).Contains(text) && Enum.TryParse(text, false, out kind); }
        private static bool TryXz(List<string> positional, out float x, out float z)
        { x = z = 0; return positional.Count == 2 && Float(positional[0], out x) && Float(positional[1], out z); }
        /// <summary>
        /// Also rejects NaN and infinities, which TryParse accepts.
        /// </summary>
        private static bool Float(string text, out float value)
            => float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) && !float.IsNaN(value) && !float.IsInfinity(value);
        private static string Bit(bool value) => value ? "1" : "0";
        private static string I(int value) => value.ToString(CultureInfo.InvariantCulture);
        /// <summary>
        /// The "R" format keeps enough digits for the value to parse back unchanged.
        /// </summary>
        private static string R(double value) => value.ToString("R", CultureInfo.InvariantCulture);
        /// <summary>
        /// Null becomes an empty field, and tabs and line breaks become spaces so field and line
        /// boundaries stay intact.
        /// </summary>
        private static string Clean(string text) => (text ?? "").Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ');
        private static string Line(params string[] fields) => Line((IEnumerable<string>)fields);
        private static string Line(IEnumerable<string> fields) => string.Join("\t", fields.Select(Clean));
    }
}
