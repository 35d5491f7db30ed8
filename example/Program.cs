// The start: does BepInEx's part and the game's part on the stand-ins in stubs/, then a player's visit to the ATM.
using System;
using System.Linq;
using Galtavo.CasinoWallet;
using Galtavo.Economy;
using GameNetcodeStuff;
using LethalCasino.Custom;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using Object = UnityEngine.Object;

public static class Program
{
    /// <summary>BepInEx's part, once a process: the loader on an object of its own.</summary>
    static Program() => new GameObject("BepInEx_Manager").AddComponent<CasinoWalletLoader>();

    /// <summary>
    /// The game's part, in a new scene: a host landed at the company with its local player, the HUD, the casino and its
    /// ATM, and the frames that start them.
    /// </summary>
    public static AtmMachine Host(string saveFile, ulong steamId = 76561190000000001)
    {
        foreach (var old in Object.FindObjectsOfType<GameObject>())
            if (!old.GetComponent<CasinoWalletPlugin>() && !old.GetComponent<CasinoWalletLoader>())
                Object.Destroy(old);
        new GameObject("NetworkManager").AddComponent<NetworkManager>().StartHost();
        new GameObject("HUDManager").AddComponent<HUDManager>();
        var round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
        round.shipHasLanded = true;
        round.currentLevel = new SelectableLevel { sceneName = "CompanyBuilding" };
        var game = new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();
        game.currentSaveFileName = saveFile;
        game.localPlayerController = Player(0, steamId);
        new GameObject("CasinoManager").AddComponent<CasinoManager>();
        var atm = CasinoManager.Spawn("AtmMachine", new Vector3(0, 0, 0), default).GetComponent<AtmMachine>();
        Time.RunFrame();
        Time.RunFrame();
        return atm;
    }

    /// <summary>A player of that client, spawned at the ATM, with a cursor tip on the HUD.</summary>
    public static PlayerControllerB Player(ulong clientId, ulong steamId)
    {
        var player = new GameObject("Player").AddComponent<PlayerControllerB>();
        player.actualClientId = clientId;
        player.playerSteamId = steamId;
        player.cursorTip = new GameObject("CursorTip").AddComponent<TextMeshProUGUI>();
        player.cursorTip.transform.SetParent(HUDManager.Instance.transform);
        player.gameObject.AddComponent<NetworkObject>().Spawn();
        StartOfRound.Instance.allPlayerScripts = StartOfRound.Instance.allPlayerScripts.Append(player).ToArray();
        return player;
    }

    /// <summary>The player steps up to the target and looks at it; returns the tip shown.</summary>
    public static string Look(PlayerControllerB player, Transform target)
    {
        player.transform.position = target.position;
        player.SetHoverTipAndCurrentInteractTrigger();
        return player.cursorTip.text;
    }

    /// <summary>Looks at the target and presses [E].</summary>
    public static void Use(PlayerControllerB player, Transform target)
    {
        Console.WriteLine("Looks at: " + Look(player, target));
        player.hoveringOverTrigger.Interact(player.transform);
    }

    /// <summary>The player picks the item up.</summary>
    public static void Hold(PlayerControllerB player, GrabbableObject item)
    {
        player.ItemSlots[player.currentItemSlot] = item;
        item.playerHeldBy = player;
    }

    /// <summary>What the HUD shows of the wallet, its lines joined by " | ", or null.</summary>
    public static string Wallet()
        => Object.FindObjectsOfType<TextMeshProUGUI>().FirstOrDefault(text => text.name == "Casino Wallet HUD" && text.enabled)?.text.Replace("\n", " | ");

    static void Main()
    {
        var save = "Example-" + Guid.NewGuid().ToString("N");
        var atm = Host(save);
        var player = GameNetworkManager.Instance.localPlayerController;
        // The crew's other earnings reach the wallet as a grant.
        CrewWallet.TryGrantBatch("example:earnings", new[] { CrewWallet.Key(player) }, 10000, "Example.Earnings", "100");
        Time.RunFrame();
        Console.WriteLine("HUD: " + Wallet());
        Use(player, atm.transform.Find("Buy50"));
        Time.RunFrame(1);
        Console.WriteLine("HUD: " + Wallet());
        var bag = Object.FindObjectsOfType<GrabbableObject>().Single();
        Console.WriteLine($"Picked up: {bag.itemProperties.itemName}, worth {bag.scrapValue}");
        Hold(player, bag);
        Console.WriteLine("Book in the save: " + ES3.Load(CasinoWalletPlugin.SaveKey, save, ""));
        Use(player, atm.transform.Find("Casino Wallet Deposit"));
        Time.RunFrame();
        Console.WriteLine("HUD: " + Wallet());
        GameNetworkManager.Instance.SaveGame();
        Console.WriteLine("Book in the save: " + ES3.Load(CasinoWalletPlugin.SaveKey, save, ""));
    }
}
