// One test a job of ../shared/JOBS.md, then the refusals they rest on, each in a new scene of the example's host. The
// loader is loaded once a process, and the tests of this one class run one at a time.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using Galtavo.CasinoWallet;
using Galtavo.Economy;
using GameNetcodeStuff;
using HarmonyLib;
using LethalCasino.Custom;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

/// <summary>
/// Every test starts from NewHost or Program.Host, and NewHost names the save with a fresh GUID, so
/// no earlier test's save file is read. Amounts are in cents: a grant of 5000 shows as 50,00 BM and
/// pays for exactly one bag of 50.
/// </summary>
public class JobTests
{
    /// <summary>
    /// Command and State name the named messages between client and server; Empty is the book with
    /// no bags, which Book must equal once every bag has left by deposit, despawn, sale or reset.
    /// </summary>
    const string Command = "galtavo.casinowallet/1/command", State = "galtavo.casinowallet/1/state", Empty = "{\"Bags\":[]}";
    /// <summary>
    /// The local player sees it after "Casino Wallet: ", a remote player after the header "Money
    /// bags only".
    /// </summary>
    const string MoneyBagsOnly = "The casino accepts money bags only. Withdraw a bag from your personal wallet at an ATM.";
    /// <summary>
    /// Set by NewHost to the host's ATM; some tests replace it with a spawned one or a later
    /// host's.
    /// </summary>
    AtmMachine atm;

    static PlayerControllerB Local => GameNetworkManager.Instance.localPlayerController;
    static string Tip => HUDManager.Instance.tip;
    /// <summary>
    /// Reads the saved book straight from ES3, which gives "" while nothing has been saved under
    /// the key.
    /// </summary>
    static string Book => ES3.Load(CasinoWalletPlugin.SaveKey, GameNetworkManager.Instance.currentSaveFileName, "");

    /// <summary>
    /// Steam id 7 by default; 0 starts the local player without one, as the wallet HUD test needs.
    /// </summary>
    void NewHost(ulong steamId = 7) => atm = Program.Host(Guid.NewGuid().ToString("N"), steamId);

    /// <summary>
    /// A fresh batch id on each call, because a repeated id is refused, as the last test shows.
    /// </summary>
    static void Grant(PlayerControllerB player, long cents)
        => Assert.True(CrewWallet.TryGrantBatch(Guid.NewGuid().ToString(), new[] { CrewWallet.Key(player) }, cents, "Test.Grant", ""));

    /// <summary>The local player withdraws a bag of 50 from 50 BM.</summary>
    GrabbableObject Withdraw()
    {
        // 5000 cents is exactly the price of a bag of 50, so the wallet is left at 0.
        Grant(Local, 5000);
        Program.Use(Local, atm.transform.Find("Buy50"));
        Time.RunFrame(1);
        // Last takes the newest bag, because the stub's live list keeps creation order.
        return Object.FindObjectsOfType<MoneyBag>().Last().GetComponent<GrabbableObject>();
    }

    /// <summary>Presses the trigger where the local player stands, then checks the tip that it left.</summary>
    void Press(string trigger, string tip)
    {
        // Cleared first, so a press that shows no tip reads as "" and not as the tip before it.
        HUDManager.Instance.tip = "";
        // Calls the trigger directly with the local player's transform, without the hover ray.
        atm.transform.Find(trigger).GetComponent<InteractTrigger>().Interact(Local.transform);
        // A frame passes before the check, so a tip shown from an Update counts as well as one
        // shown at once.
        Time.RunFrame(1);
        Assert.Equal(tip, Tip);
    }

    /// <summary>
    /// CasinoManager.Spawn adds the component whose type has this name, such as "SlotMachine",
    /// placed at (5, 0, 0).
    /// </summary>
    static T Spawn<T>() => CasinoManager.Spawn(typeof(T).Name, new Vector3(5, 0, 0), default).GetComponent<T>();

    [Fact]
    public void Load_InstallsEveryPatchAndOneRuntime()
    {
        NewHost();
        NewHost();
        // Two hosts, yet the patch count and the single plug-in object show that the second load
        // added nothing.
        Assert.Equal(23, Harmony.GetAllPatchedMethods().Count());
        Assert.Single(Object.FindObjectsOfType<CasinoWalletPlugin>());
        // Required is private and static, so it is reached by reflection; Invoke wraps its
        // MissingMethodException in a TargetInvocationException, and the message must name the
        // missing method.
        var required = typeof(CasinoPatches).GetMethod("Required", BindingFlags.NonPublic | BindingFlags.Static);
        var error = Assert.Throws<TargetInvocationException>(() => required.Invoke(null, new object[] { typeof(GameNetworkManager), "Missing" }));
        Assert.Contains("Missing", Assert.IsType<MissingMethodException>(error.InnerException).Message);
    }

    [Fact]
    public void AtmSetUp_ConfiguresEachAtmOnceAndBlocksTheChipPurchase()
    {
        NewHost();
        Time.RunFrame(1);
        // After a frame the ATM holds exactly one WalletAtm among its children, so its setup is
        // not repeated.
        Assert.Single(atm.GetComponentsInChildren(typeof(WalletAtm), true));
        Assert.False(atm.requireScrap);
        foreach (var amount in new[] { 10, 50, 100 })
        {
            var button = atm.transform.Find("Buy" + amount).GetComponent<InteractTrigger>();
            // The stub creates these buttons disabled with a scrap tip, so these values show that
            // each one was rewritten.
            Assert.Equal(($"Withdraw {amount} for {amount} BM : [E]", true), (button.hoverTip, button.interactable));
        }
        // The stub's purchase would spawn a chip bag; no grabbable at all means it was blocked.
        atm.BuyChipsServerRpc(Local, 10);
        Assert.Empty(Object.FindObjectsOfType<GrabbableObject>());
    }

    [Fact]
    public void Withdraw_PaysFromTheWalletForABagInTheBook()
    {
        NewHost();
        // A second ATM at (5, 0, 0) replaces the host's, so a withdrawal from a later ATM is
        // covered.
        atm = Spawn<AtmMachine>();
        // A frame passes, as the ATM in the test above had before it was checked.
        Time.RunFrame(1);
        var bag = Withdraw();
        // The stub ATM's offset is (1, 0, 0), so the bag must appear within 1 of (6, 0, 0).
        Assert.InRange(Vector3.Distance(bag.transform.position, atm.transform.position + atm.spawnOffset), 0, 1);
        Assert.Equal("Casino Wallet: Money bag withdrawn: 50. Cost: 50,00 BM.", Tip);
        // 5000 granted minus 5000 for the bag leaves 0.
        Assert.Equal(0, CrewWallet.Balance(Local));
        Assert.Equal(("Money bag", 50), (bag.itemProperties.itemName, bag.scrapValue));
        Assert.Contains(bag.GetComponent<MoneyBag>().Id, Book);
    }

    [Fact]
    public void Withdraw_RefusesOrIgnores()
    {
        NewHost();
        // No grant yet: refused with a tip, and Book stays "" because nothing was saved.
        Press("Buy50", "Casino Wallet: Insufficient personal funds. Cost: 50,00 BM.");
        Assert.Equal("", Book);
        // 10000 cents covers two bags of 50, so the silent presses below are not about funds.
        Grant(Local, 10000);
        Local.gameObject.AddComponent<CustomPlayerController>().isGambling = true;
        Press("Buy50", "Casino Wallet: Finish your wager before using a wallet machine.");
        // The stub destroys at once, so the next press no longer sees the gambling flag.
        Object.Destroy(Local.GetComponent<CustomPlayerController>());
        // A Steam id of 0 gives the synchronizing refusal.
        Local.playerSteamId = 0;
        Press("Buy50", "Casino Wallet: Your personal wallet is synchronizing.");
        Local.playerSteamId = 7;
        // From (7, 0, 0) the press is ignored with no tip; the same press from the origin works
        // below.
        Local.transform.position = new Vector3(7, 0, 0);
        Press("Buy50", "");
        Local.transform.position = default;
        // Before the ship has landed the press is also silent.
        StartOfRound.Instance.shipHasLanded = false;
        Press("Buy50", "");
        StartOfRound.Instance.shipHasLanded = true;
        // This use makes the only bag; the press straight after it is ignored.
        atm.transform.Find("Buy50").GetComponent<InteractTrigger>().Interact(Local.transform);
        Press("Buy50", "");
        // One bag in all, though the funds covered two.
        Assert.Single(Object.FindObjectsOfType<MoneyBag>());
    }

    [Fact]
    public void Deposit_PaysTheBagIntoTheWallet()
    {
        NewHost();
        var bag = Withdraw();
        // The deposit needs the bag in the hand, as the refusal in the next test shows.
        Program.Hold(Local, bag);
        Program.Use(Local, atm.transform.Find("Casino Wallet Deposit"));
        Assert.Equal("Casino Wallet: Deposited into your personal wallet: 50,00 BM.", Tip);
        // The 5000 cents paid for the bag come back.
        Assert.Equal(5000, CrewWallet.Balance(Local));
        // The bag is destroyed, so it tests false.
        Assert.False(bag);
        Assert.Equal(Empty, Book);
    }

    [Fact]
    public void Deposit_RefusesOrIgnores()
    {
        NewHost();
        var bag = Withdraw();
        // Withdraw leaves the bag out of the hand, so this is the empty-hand refusal.
        Press("Casino Wallet Deposit", "Casino Wallet: Hold a money bag withdrawn from a casino ATM.");
        var copy = CasinoManager.Spawn("ChipBag", default, default).GetComponent<GrabbableObject>();
        // A chip bag given the real bag's id and value is ignored with no tip.
        copy.gameObject.AddComponent<MoneyBag>().Id = bag.GetComponent<MoneyBag>().Id;
        copy.scrapValue = 50;
        Program.Hold(Local, copy);
        Press("Casino Wallet Deposit", "");
        Program.Hold(Local, bag);
        // With no Steam id the deposit fails and the bag stays in the book.
        Local.playerSteamId = 0;
        Press("Casino Wallet Deposit", "Casino Wallet: Deposit failed. Your money bag has been kept.");
        Assert.Contains(bag.GetComponent<MoneyBag>().Id, Book);
    }

    [Fact]
    public void RemoteClient_CommandRunsForItsSenderAndAnswersInTheState()
    {
        NewHost();
        // A remote player; the bag-value test below shows this player's owner as steam:2.
        var remote = Program.Player(1, 2);
        Grant(remote, 5000);
        // A second manager acts as client 1 in the same process; adding it to ConnectedClients
        // makes client 1 connected for the server.
        var client = new GameObject("Client").AddComponent<NetworkManager>();
        client.LocalClientId = 1;
        NetworkManager.Singleton.ConnectedClients[1] = new NetworkClient();
        var states = new List<string>();
        // Collects every state sent to client 1.
        client.CustomMessagingManager.RegisterNamedMessageHandler(State, (sender, reader) =>
        {
            reader.ReadValueSafe(out string state, false);
            states.Add(state);
        });
        // The first command has 16 bytes (id 8, amount 4, an extra int 4) and is refused, so the
        // balance stays 5000; the second has 12 and withdraws, leaving 0.
        foreach (var length in new[] { 16, 12 })
        {
            var writer = new FastBufferWriter(16, Allocator.Temp);
            writer.WriteValueSafe(atm.NetworkObjectId);
            writer.WriteValueSafe(50);
            if (length == 16)
                writer.WriteValueSafe(0);
            // The stub delivers at once with client 1 as the sender, so the balance can be checked
            // straight after.
            client.CustomMessagingManager.SendNamedMessage(Command, NetworkManager.ServerClientId, writer);
            Assert.Equal(length == 16 ? 5000 : 0, CrewWallet.Balance(remote));
        }
        Assert.Contains("\"Notice\":\"Money bag withdrawn: 50. Cost: 50,00 BM.\"", states.Last());
        var sent = states.Count;
        // A frame of 1.1 seconds brings exactly one more state with no command sent.
        Time.RunFrame(1.1f);
        Assert.Equal(sent + 1, states.Count);
    }

    [Fact]
    public void MoneyBagsOnly_GatesTheCasinoMachines()
    {
        NewHost();
        var slots = Spawn<SlotMachine>();
        // With no bag, the local player passed as both arguments is refused.
        slots.StartGambleServerRpc(Local, Local);
        Assert.Equal("Casino Wallet: " + MoneyBagsOnly, Tip);
        var remote = Program.Player(1, 2);
        slots.StartGambleServerRpc(remote, remote);
        Assert.Equal("Money bags only: " + MoneyBagsOnly, Tip);
        var bag = Withdraw();
        Program.Hold(Local, bag);
        // Holding the money bag but naming a chip bag leaves the stake at 50; the stub's slot
        // machine would have doubled it.
        slots.StartGambleServerRpc(Local, CasinoManager.Spawn("ChipBag", default, default).GetComponent<GrabbableObject>());
        Assert.Equal(50, bag.scrapValue);
        // The same RPC from client 1 and then from client 0, the host; the bag goes from 50 to 100
        // once (50 * 200 / 100), so only the host's call for its own player settled.
        foreach (var sender in new ulong[] { 1, 0 })
        {
            var writer = new FastBufferWriter(16, Allocator.Temp);
            // Two references of 8 bytes fill the 16-byte writer, and the handler reads them back
            // in parameter order.
            writer.WriteValueSafe(Local);
            writer.WriteValueSafe(bag);
            SlotMachine.__rpc_handler_3409382145(slots, new FastBufferReader(writer, Allocator.Temp),
                new __RpcParams { Server = new ServerRpcParams { Receive = new ServerRpcReceiveParams { SenderClientId = sender } } });
        }
        Assert.Equal(100, bag.scrapValue);
    }

    [Fact]
    public void HoverTips_ForTheAtmAndTheTables()
    {
        NewHost();
        // Look gives the tip shown while the player looks at that trigger.
        Assert.Equal("Withdraw 10 for 10 BM : [E]", Program.Look(Local, atm.transform.Find("Buy10")));
        Assert.Equal("Deposit money bag : [E]", Program.Look(Local, atm.transform.Find("Casino Wallet Deposit")));
        var table = Spawn<Roulette>();
        Assert.Equal("Money bags only - withdraw a bag at an ATM", Program.Look(Local, table.transform));
        // Once a game is running, the table's tip is the stub's own.
        table.gameInProgress = true;
        Assert.Equal("Play : [E]", Program.Look(Local, table.transform));
    }

    [Fact]
    public void BagValue_FollowsTheCasinoTheHolderAndTheDespawn()
    {
        NewHost();
        var bag = Withdraw();
        var friend = Program.Player(1, 2);
        Program.Hold(friend, bag);
        // The slot machine settles the friend's held bag at 200%: 50 becomes 100, and the book
        // records that value under steam:2.
        Spawn<SlotMachine>().StartGambleServerRpc(friend, bag);
        Assert.Contains($"\"Id\":\"{bag.GetComponent<MoneyBag>().Id}\",\"Owner\":\"steam:2\",\"Value\":100", Book);
        // The casino's own despawn, then a save, must take the bag out of the book.
        Object.FindObjectsOfType<CasinoManager>().Single().DespawnCasinoItemServerRpc(bag, false);
        GameNetworkManager.Instance.SaveGame();
        Assert.Equal(Empty, Book);
    }

    [Fact]
    public void SaveAndReload_LeavesBagsOutOfTheShipAndSpawnsThemAgain()
    {
        NewHost();
        var save = GameNetworkManager.Instance.currentSaveFileName;
        var bag = Withdraw();
        CasinoManager.Spawn("ChipBag", default, default);
        GameNetworkManager.Instance.SaveGame();
        // The stub saves every active grabbable's name, yet only the chip bag is listed while the
        // money bag stays active.
        Assert.Equal(new[] { "Chip bag" }, ES3.Load("shipGrabbableItems", save, new string[0]));
        Assert.False(bag.deactivated);
        var id = bag.GetComponent<MoneyBag>().Id;
        // Reloading the same save spawns the bag again with the same id.
        Program.Host(save, 7);
        Assert.Equal(id, Object.FindObjectsOfType<MoneyBag>().Single().Id);
    }

    [Fact]
    public void SaveAndReload_RefusesASaveThatFailsTheChecks()
    {
        // Console output is captured to read the log, and restored before each assertion.
        var output = Console.Out;
        foreach (var count in new[] { 4097, 4096 })
        {
            var log = new StringWriter();
            Console.SetOut(log);
            var save = Guid.NewGuid().ToString("N");
            // 4097 bags of value 1, all owned by steam:9, are refused as an invalid save; 4096
            // load, and then a withdrawal asks for deposits first.
            var bags = Enumerable.Range(0, count).Select(_ => $"{{\"Id\":\"{Guid.NewGuid():N}\",\"Owner\":\"steam:9\",\"Value\":1}}");
            ES3.Save(CasinoWalletPlugin.SaveKey, "{\"Bags\":[" + string.Join(",", bags) + "]}", save);
            atm = Program.Host(save);
            Grant(Local, 5000);
            // With the invalid save the press shows no tip.
            Press("Buy10", count > 4096 ? "" : "Casino Wallet: Deposit some bags before making another withdrawal.");
            Console.SetOut(output);
            Assert.Equal(count > 4096, log.ToString().Contains("Invalid casino wallet save."));
        }
    }

    [Fact]
    public void SellAtTheDesk_TakesTheBagsOutOfTheBook()
    {
        NewHost();
        // The stub desk only despawns the counter's items and clears its list; the book must still
        // end empty.
        var desk = new GameObject("Desk").AddComponent<DepositItemsDesk>();
        desk.itemsOnCounter.Add(Withdraw());
        desk.SellItemsOnServer();
        Assert.Equal(Empty, Book);
    }

    [Fact]
    public void Reset_DespawnsTheBagsAndSavesAnEmptyBook()
    {
        NewHost();
        var bag = Withdraw();
        // The stub's reset does nothing itself, yet the bag must be gone and the book empty.
        GameNetworkManager.Instance.ResetSavedGameValues();
        Assert.False(bag);
        Assert.Equal(Empty, Book);
    }

    [Fact]
    public void ClientSync_ShowsTheServersStateAndSendsCommands()
    {
        NewHost();
        var server = NetworkManager.Singleton;
        // The client manager becomes the Singleton, so the plug-in runs as client 1; the host's
        // manager is kept to send states.
        var client = NetworkManager.Singleton = new GameObject("Client").AddComponent<NetworkManager>();
        client.LocalClientId = 1;
        client.IsListening = true;
        Time.RunFrame();
        var commands = new List<int>();
        server.CustomMessagingManager.RegisterNamedMessageHandler(Command, (sender, reader) => commands.Add(reader.Length));
        // On a client the press sends one 12-byte command (ATM id 8, amount 4) and shows no tip.
        Press("Buy10", "");
        Assert.Equal(new[] { 12 }, commands);

        var bag = CasinoManager.Spawn("ChipBag", default, default).GetComponent<GrabbableObject>();
        var id = Guid.NewGuid().ToString("N");
        void Send(NetworkManager from, int value, string notice)
        {
            // Room up to 4 << 20 = 4,194,304 bytes, which the 600000-character notice fits at two
            // bytes a character plus the rest of the state.
            var writer = new FastBufferWriter(1024, Allocator.Temp, 4 << 20);
            writer.WriteValueSafe($"{{\"Balance\":7000,\"WalletReady\":true,\"Bags\":[{{\"Network\":{bag.NetworkObjectId},\"Id\":\"{id}\",\"Value\":{value}}}],\"Notice\":\"{notice}\"}}");
            from.CustomMessagingManager.SendNamedMessage(State, 1, writer);
            Time.RunFrame();
        }
        // Three states are refused: one from client 2, which is not the server; one whose bag has
        // value 0; one with a 600000-character notice.
        var other = new GameObject("Other client").AddComponent<NetworkManager>();
        other.LocalClientId = 2;
        Send(other, 50, "Not the server");
        Send(server, 0, "No value");
        Send(server, 50, new string('x', 600000));
        // None took effect: no money bag, no wallet text, no tip.
        Assert.Equal((null, null, ""), (bag.GetComponent<MoneyBag>(), Program.Wallet(), Tip));
        Send(server, 50, "From the server");
        Assert.Equal((id, "Money bag"), (bag.GetComponent<MoneyBag>().Id, bag.itemProperties.itemName));
        // 7000 cents shows as 70,00 BM, and the notice becomes the tip.
        Assert.Equal(("70,00 BM", "Casino Wallet: From the server"), (Program.Wallet(), Tip));
    }

    [Fact]
    public void WalletHud_ShowsTheBalanceAndItsRiseOnceReady()
    {
        // With Steam id 0 there is no wallet HUD.
        NewHost(0);
        Assert.Null(Program.Wallet());
        Local.playerSteamId = 5;
        // Once an id is set, a frame of 5 seconds shows the balance of 0.
        Time.RunFrame(5);
        Assert.Equal("0,00 BM", Program.Wallet());
        Grant(Local, 5000);
        Time.RunFrame();
        // The frame after a grant shows the rise beside the balance; 5 seconds later it is gone.
        Assert.Equal("50,00 BM | +50,00 BM", Program.Wallet());
        Time.RunFrame(5);
        Assert.Equal("50,00 BM", Program.Wallet());
        // With this GUID in the loaded plug-in table a new host shows no wallet HUD; it is removed
        // at once so later tests are unaffected.
        Chainloader.PluginInfos["galtavo.companygym"] = new PluginInfo();
        NewHost();
        Chainloader.PluginInfos.Remove("galtavo.companygym");
        Assert.Null(Program.Wallet());
    }

    [Fact]
    public void CrewWallet_KeepsBalancesInTheSaveAndAppliesAGrantOnce()
    {
        NewHost();
        var save = GameNetworkManager.Instance.currentSaveFileName;
        var keys = new[] { CrewWallet.Key(Local) };
        // The same batch id twice: the second is refused and the first payload stays in the save.
        Assert.True(CrewWallet.TryGrantBatch("grant", keys, 5000, "Test.Payload", "first"));
        Assert.False(CrewWallet.TryGrantBatch("grant", keys, 5000, "Test.Payload", "second"));
        Assert.Equal("first", ES3.Load("Test.Payload", save, ""));
        // Reloading the same save keeps the granted 5000.
        Program.Host(save, 7);
        Assert.Equal(5000, CrewWallet.Balance(Local));
    }
}
