/*
 * BepInEx entry point that brings Delve up in two phases and tears it down in one. Awake registers
 * the product with Crucible, binds settings and loads text, and sets Ready only when all of that
 * succeeded. Start then decides step-aside, offers the imports, creates the engine and applies
 * Harmony patches, and sets started. Update runs the per-frame ticks gated on those two flags. A
 * failure in either phase, or destruction, runs Shutdown, which clears both flags first and then
 * releases each part.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using ZalraRia.Delve.Config;
using ZalraRia.Delve.Conversion;
using ZalraRia.Delve.Engine;
using ZalraRia.Delve.Integration;
using ZalraRia.Delve.Localization;
using ZalraRia.Cyribex.Crucible;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;
using CruciblePlugin = ZalraRia.Cyribex.Crucible.Plugin;

namespace ZalraRia.Delve.Runtime
{
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency("com.cyribex.crucible", "0.3.28")]
    [BepInDependency("com.cyribex.crucible.ui", "0.3.20")]
    [BepInDependency("com.jotunn.jotunn", "2.30.2")]
    [NetworkCompatibility(CompatibilityLevel.NotEnforced, VersionStrictness.None)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "com.cyribex.delve";
        public const string Name = "Delve";
        public const string Version = "0.1.15";
        public const string Family = "Runestone";

        /// <summary>
        /// Crucible product registration; Shutdown disposes it last.
        /// </summary>
        ProductRegistration registration;
        DelveImport import;
        Harmony harmony;
        /// <summary>
        /// True only after every step of Start succeeded; gates the module, rooms, engine and
        /// surface ticks.
        /// </summary>
        bool started;

        public static DelveEngine Engine { get; private set; }
        public static bool Ready { get; private set; }
        public static DelveConfig Settings { get; private set; }
        public static CyribexLog Log { get; private set; }

        void Awake()
        {
            // Assigned before the try so the catch block and Shutdown can still log.
            Log = CyribexLog.For(Logger, Name);
            try
            {
                if (!CruciblePlugin.IsReady) throw new InvalidOperationException("Required Crucible is not ready");
                registration = CruciblePlugin.Services.Register(new ProductMetadata(Guid, Name, new Version(Version), new Version(0, 1), new Version(0, 1), MultiplayerPolicy.OptionalClient, Family));
                Settings = DelveConfig.Bind(Config, Log);
                DelveAdmin.Publish(registration);
                DelveText.Initialize(Info.Metadata, Logger);
                if (!DelveSites.KeyMatchesCrucible) Log.Warning("Delve site identity key differs from Crucible's C12 rule; site state may not persist.");
                // Set last, so any earlier failure leaves it false and Start returns immediately.
                Ready = true;
                Log.Info(CyribexHeadless.IsHeadless ? "Delve registered on a headless server." : "Delve registered (server only; acts on the authority).");
            }
            catch (Exception exception)
            {
                Log.Error($"Delve initialization rejected: {exception.GetType().Name}: {exception.Message}");
                Shutdown();
            }
        }

        void Start()
        {
            // Skips everything when Awake failed.
            if (!Ready || registration == null || Log == null) return;
            try
            {
                DelveModules.Decide(Log);
                import = new DelveImport(Config, Settings, Log);
                Engine = DelveServices.Create(Log);
                harmony = new Harmony(Guid);
                harmony.PatchAll(typeof(Plugin).Assembly);
                // Set only after patching succeeds, so a failure anywhere above leaves the later
                // Update ticks off.
                started = true;
            }
            catch (Exception exception)
            {
                Log.Error($"Delve modules rejected: {exception.GetType().Name}: {exception.Message}");
                Shutdown();
            }
        }

        void Update()
        {
            if (!Ready) return;
            // The text catalog updates whenever Awake succeeded, even if Start has not run or
            // failed.
            DelveText.Tick();
            if (!started || Log == null) return;
            DelveModules.Tick(Log);
            DelveRooms.ReportUnknown();
            Engine?.Update();
            DelveSurface.Tick();
        }

        void OnDestroy() => Shutdown();

        void Shutdown()
        {
            // Clearing both flags first stops Update from ticking parts that are being torn down.
            Ready = false;
            started = false;
            try
            {
                // Stop is called only on a running engine; a failure is logged and Engine is
                // cleared anyway.
                if (Engine?.Running ?? false) Engine.Stop();
            }
            catch (Exception exception)
            {
                Log?.Warning($"Delve engine stop: {exception.GetType().Name}");
            }
            Engine = null;
            try
            {
                harmony?.UnpatchAll(harmony.Id);
            }
            catch (Exception exception)
            {
                Log?.Warning($"Delve unpatch: {exception.GetType().Name}");
            }
            harmony = null;
            // Each teardown step runs in its own try, so one that throws does not skip the rest;
            // the settings and registration release below is not guarded.
            foreach (Action step in new Action[] { () => import?.Dispose(), DelveModules.Reset, DelveRooms.Reset, DelveSurface.Reset, DelveText.Shutdown })
                try { step(); } catch (Exception exception) { Log?.Warning($"Delve teardown: {exception.GetType().Name}"); }
            import = null;
            Settings?.Shutdown();
            Settings = null;
            registration?.Dispose();
            registration = null;
        }
    }
}
