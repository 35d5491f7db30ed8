/*
 * Harmony patches that make the casino machines accept only money bags and turn ATM purchase
 * buttons into wallet withdrawal requests. Install finds each target method by name and attaches
 * prefixes, postfixes and finalizers to it. Each machine's RPC handler is wrapped so that sender
 * holds the calling client while the handler runs, which lets OnlyMoney refuse requests made on
 * behalf of another player. Other patches forward saving, resetting, scrap value changes and sales
 * to the plugin instance. During a ship item save, every money bag is marked deactivated, and each
 * bag's own flag is put back afterwards.
 */
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;

namespace Galtavo.CasinoWallet;

internal static partial class CasinoPatches
{
    /// <summary>
    /// ThreadStatic gives each thread its own value. Null means no wrapped RPC is being handled on
    /// this thread, and OnlyMoney then skips its client check.
    /// </summary>
    [ThreadStatic]
    private static ulong? sender;

    internal static void Install(Harmony harmony)
    {
        // The prefix returns false, which skips the original, so the old chip-buying RPC never
        // runs.
        Patch(harmony, CasinoWalletPlugin.Atm, "BuyChipsServerRpc", nameof(BlockLegacyAtm));
        // Withdraw reads the amount from the text after "Buy", so these names must stay in that
        // form.
        foreach (var method in new[] { "Buy10", "Buy50", "Buy100" })
            Patch(harmony, CasinoWalletPlugin.Atm, method, nameof(Withdraw));

        // Each entry gives a type name under LethalCasino.Custom, the server RPC that OnlyMoney
        // guards, and the suffix of that type's RPC handler method.
        foreach (var machine in new[]
        {
            new[] { "SlotMachine", "StartGambleServerRpc", "3409382145" },
            new[] { "Roulette", "PlaceBetServerRpc", "2110911173" },
            new[] { "TheWheel", "SpinWheelServerRpc", "2663771076" },
            new[] { "Blackjack", "JoinGameServerRpc", "3789166712" },
            new[] { "BeerTap", "BuyBeerServerRpc", "960726601" },
            new[] { "CigarBox", "BuyPipeServerRpc", "1214396420" },
        })
        {
            var type = AccessTools.TypeByName("LethalCasino.Custom." + machine[0]);
            Patch(harmony, type, machine[1], nameof(OnlyMoney));
            var rpc = Required(type, "__rpc_handler_" + machine[2]);
            // The finalizer runs even when the handler throws, so sender is always restored.
            harmony.Patch(rpc, new HarmonyMethod(typeof(CasinoPatches), nameof(RpcEnter)),
                finalizer: new HarmonyMethod(typeof(CasinoPatches), nameof(RpcExit)));
        }
        harmony.Patch(Required(typeof(PlayerControllerB), "SetHoverTipAndCurrentInteractTrigger"),
            postfix: new HarmonyMethod(typeof(CasinoPatches), nameof(Hover)));
        harmony.Patch(Required(typeof(GameNetworkManager), "SaveGame"),
            prefix: new HarmonyMethod(typeof(CasinoPatches), nameof(Save)));
        harmony.Patch(Required(typeof(GrabbableObject), "SetScrapValue"),
            postfix: new HarmonyMethod(typeof(CasinoPatches), nameof(ValueChanged)));
        harmony.Patch(Required(typeof(DepositItemsDesk), "SellItemsOnServer"),
            prefix: new HarmonyMethod(typeof(CasinoPatches), nameof(BeforeSale)),
            postfix: new HarmonyMethod(typeof(CasinoPatches), nameof(AfterSale)));
        harmony.Patch(Required(typeof(GameNetworkManager), "ResetSavedGameValues"),
            postfix: new HarmonyMethod(typeof(CasinoPatches), nameof(Reset)));
        harmony.Patch(Required(typeof(GameNetworkManager), "SaveItemsInShip"),
            prefix: new HarmonyMethod(typeof(CasinoPatches), nameof(BeforeSaveItems)),
            finalizer: new HarmonyMethod(typeof(CasinoPatches), nameof(AfterSaveItems)));
    }

    /// <summary>
    /// TypeByName can return null, which is why type?.FullName is used. Install stops at the first
    /// method it cannot find, and patches made before that stay in place.
    /// </summary>
    private static MethodInfo Required(Type type, string name)
        => AccessTools.Method(type, name) ?? throw new MissingMethodException(type?.FullName, name);

    /// <summary>
    /// Attaches a prefix only.
    /// </summary>
    private static void Patch(Harmony harmony, Type type, string name, string prefix)
        => harmony.Patch(Required(type, name), new HarmonyMethod(typeof(CasinoPatches), prefix), null);

    private static bool BlockLegacyAtm() => false;

    /// <summary>
    /// Example: "Buy50".Substring(3) gives "50", so the request is for 50. Returning false skips
    /// the original button logic.
    /// </summary>
    private static bool Withdraw(Component __instance, PlayerControllerB __0, MethodBase __originalMethod)
    {
        CasinoWalletPlugin.Instance.Request(__instance, __0, int.Parse(__originalMethod.Name.Substring(3)));
        return false;
    }

    /// <summary>
    /// Keeps the sender of an RPC that is being handled already, for RpcExit to put back, and sets
    /// sender to the client that sent this one.
    /// </summary>
    private static void RpcEnter(__RpcParams __2, out ulong? __state)
    {
        __state = sender;
        // The id comes from Netcode's server-side receive parameters for this RPC.
        sender = __2.Server.Receive.SenderClientId;
    }

    private static void RpcExit(ulong? __state) => sender = __state;

    /// <summary>
    /// Returns true only when all of these hold: the first argument resolves to a player, that
    /// player matches the RPC sender when one is known, the player is holding money, and any second
    /// NetworkBehaviourReference argument resolves to that same held item.
    /// </summary>
    private static bool OnlyMoney(NetworkBehaviour __instance, object[] __args)
    {
        if (!((NetworkBehaviourReference)__args[0]).TryGet(out PlayerControllerB player))
            return false;
        if (sender.HasValue && player.actualClientId != sender.Value)
            return false;

        var held = CasinoWalletPlugin.Held(player);
        if (!CasinoWalletPlugin.Money(held))
        {
            // The warning is shown only when money is missing. A mismatched sender or item is
            // refused without a warning.
            Warn(__instance, player);
            return false;
        }
        if (__args.Length > 1 &&
            __args[1] is NetworkBehaviourReference reference &&
            (!reference.TryGet(out GrabbableObject grabbable) || grabbable != held))
            return false;
        return true;
    }

    private static void Warn(Component machine, PlayerControllerB player)
    {
        // The local player gets an on-screen notice. On the server, the warning for another player
        // is sent through the machine's client RPC by reflection, and only if that method exists.
        if (player == CasinoWalletPlugin.Local)
            CasinoWalletPlugin.Notice("The casino accepts money bags only. Withdraw a bag from your personal wallet at an ATM.");
        else if (NetworkManager.Singleton && NetworkManager.Singleton.IsServer)
            AccessTools.Method(machine.GetType(), "ShowWarningMessageClientRpc")?.Invoke(machine, new object[]
            {
                (NetworkBehaviourReference)player, "Money bags only",
                "The casino accepts money bags only. Withdraw a bag from your personal wallet at an ATM.", true,
            });
    }

    private static void Hover(PlayerControllerB __instance)
    {
        var trigger = __instance.hoveringOverTrigger;
        if (!trigger || !__instance.cursorTip)
            return;
        // This runs after the game has set the tip. For an ATM, the tip is reset to the trigger's
        // own text, chosen by whether the trigger is interactable.
        if (trigger.GetComponentInParent<WalletAtm>())
        {
            __instance.cursorTip.text = trigger.interactable ? trigger.hoverTip : trigger.disabledHoverTip;
            return;
        }
        var table = trigger.GetComponent(CasinoWalletPlugin.Interactable);
        // The tip is replaced only at a table that requires scrap, while no game is in progress,
        // and when the held item is not money.
        if (table && CasinoWalletPlugin.Flag(table, "requireScrap") && !CasinoWalletPlugin.Flag(table, "gameInProgress")
            && !CasinoWalletPlugin.Money(CasinoWalletPlugin.Held(__instance)))
            __instance.cursorTip.text = "Money bags only - withdraw a bag at an ATM";
    }

    private static void Save() => CasinoWalletPlugin.Instance?.Save();
    private static void Reset() => CasinoWalletPlugin.Instance?.ResetBook();
    private static void ValueChanged(GrabbableObject __instance) => CasinoWalletPlugin.Instance?.RecordValue(__instance);
    /// <summary>
    /// On the server, this collects the Ids of money bags on the counter before the sale so
    /// AfterSale can pass them to Sold. On clients, the state is null.
    /// </summary>
    private static void BeforeSale(DepositItemsDesk __instance, out string[] __state)
        => __state = __instance.IsServer
            ? __instance.itemsOnCounter.Where(b => b && b.GetComponent<MoneyBag>()).Select(b => b.GetComponent<MoneyBag>().Id).ToArray()
            : null;
    private static void AfterSale(string[] __state) => CasinoWalletPlugin.Instance?.Sold(__state);

    private static void BeforeSaveItems(out Dictionary<GrabbableObject, bool> __state)
    {
        // Stores each money bag's original deactivated flag, then sets the flag while
        // SaveItemsInShip runs.
        __state = UnityEngine.Object.FindObjectsOfType<MoneyBag>().Select(t => t.GetComponent<GrabbableObject>())
            .Where(t => t).ToDictionary(t => t, t => t.deactivated);
        foreach (var bag in __state.Keys)
            bag.deactivated = true;
    }

    private static void AfterSaveItems(Dictionary<GrabbableObject, bool> __state)
    {
        // This runs as a finalizer, even if saving throws. The Unity null check on pair.Key skips
        // bags destroyed in the meantime.
        if (__state != null)
            foreach (var pair in __state)
                if (pair.Key)
                    pair.Key.deactivated = pair.Value;
    }
}
