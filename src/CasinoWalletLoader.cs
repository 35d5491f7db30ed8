/*
 * BepInEx entry point that requires LethalCasino 1.1.3. On Awake it stores the logger, installs
 * the casino patches, and prefixes GameNetworkManager.Start so that the plugin runtime is created
 * when Start runs.
 */
using BepInEx;
using HarmonyLib;

namespace Galtavo.CasinoWallet;

[BepInPlugin(CasinoWalletPlugin.Id, "Casino Personal Wallet", CasinoWalletPlugin.Version)]
[BepInDependency("mrgrm7.LethalCasino", "1.1.3")]
public sealed class CasinoWalletLoader : BaseUnityPlugin
{
    internal static BepInEx.Logging.ManualLogSource Log;

    private void Awake()
    {
        Log = Logger;
        var harmony = new Harmony(CasinoWalletPlugin.Id);
        CasinoPatches.Install(harmony);
        harmony.Patch(AccessTools.Method(typeof(GameNetworkManager), "Start"),
            prefix: new HarmonyMethod(typeof(CasinoWalletLoader), nameof(StartRuntime)));
    }

    private static void StartRuntime()
    {
        CasinoWalletPlugin.EnsureRuntime();
    }
}
