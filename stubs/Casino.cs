// Stand-in for the casino mod (LethalCasino.Custom): its manager, the ATM, chip bags and the six machines, with the members
// that the plug-in patches or reads. Each machine's buy RPC settles the stake that the player holds at a fixed rate of its own.
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;

namespace LethalCasino.Custom;

public class CasinoManager : NetworkBehaviour
{
    public static readonly List<GameObject> ChipBags = new List<GameObject>();
    static readonly Item chipBag = new Item { itemName = "Chip bag" };

    /// <summary>Spawns a "ChipBag", or the ATM or a machine by its type's name.</summary>
    public static GameObject Spawn(string name, Vector3 position, Quaternion rotation)
    {
        var spawned = new GameObject(name);
        spawned.transform.position = position;
        if (name == "ChipBag")
        {
            spawned.AddComponent<GrabbableObject>().itemProperties = chipBag;
            spawned.AddComponent<CustomScrapController>();
        }
        else if (spawned.AddComponent(typeof(CasinoManager).Assembly.GetType("LethalCasino.Custom." + name)) is AtmMachine atm)
        {
            atm.spawnOffset = new Vector3(1, 0, 0);
            // The buttons buy chips with scrap, so they start disabled.
            foreach (var amount in new[] { 10, 50, 100 })
            {
                var button = Trigger(new GameObject("Buy" + amount), position + new Vector3(amount / 100f, 1, 0));
                button.transform.SetParent(spawned.transform);
                button.interactable = false;
                button.hoverTip = button.disabledHoverTip = "Buy chips with scrap";
                button.onInteract.AddListener(amount == 10 ? atm.Buy10 : amount == 50 ? atm.Buy50 : (UnityAction<PlayerControllerB>)atm.Buy100);
            }
        }
        else
            Trigger(spawned, position).hoverTip = "Play : [E]";
        spawned.AddComponent<NetworkObject>().Spawn();
        return spawned;
    }

    static InteractTrigger Trigger(GameObject target, Vector3 position)
    {
        target.transform.position = position;
        target.tag = "InteractTrigger";
        target.AddComponent<BoxCollider>();
        return target.AddComponent<InteractTrigger>();
    }

    /// <summary>
    /// Runs at once in the calling process; a Netcode ServerRpc called on a client is sent to the
    /// server and runs there.
    /// </summary>
    public void DespawnCasinoItemServerRpc(NetworkBehaviourReference item, bool playSound)
    {
        if (item.TryGet(out GrabbableObject grabbable))
        {
            ChipBags.Remove(grabbable.gameObject);
            grabbable.NetworkObject.Despawn();
        }
    }
}

public class CustomScrapController : NetworkBehaviour
{
    public bool lockFromGambling, destroyOnZeroValue;

    void Update()
    {
        if (destroyOnZeroValue && IsServer && GetComponent<GrabbableObject>().scrapValue <= 0)
            NetworkObject.Despawn();
    }
}

public class CustomPlayerController : NetworkBehaviour
{
    public bool isGambling;
}

public class InteractableCasinoComponent : NetworkBehaviour
{
    public bool requireScrap = true, gameInProgress, hoverTipCurrentScrapValue = true;

    /// <summary>
    /// Shows the tip in this process only; a Netcode ClientRpc called on the server runs on every
    /// client.
    /// </summary>
    public void ShowWarningMessageClientRpc(NetworkBehaviourReference player, string header, string body, bool isWarning)
        => HUDManager.Instance.DisplayTip(header, body, isWarning);

    /// <summary>Pays out the stake that the player holds at a percentage of its value; 0 loses it.</summary>
    protected static void Settle(NetworkBehaviourReference player, int percent)
    {
        if (player.TryGet(out PlayerControllerB holder) && holder.ItemSlots[holder.currentItemSlot] is GrabbableObject stake && stake)
            stake.SetScrapValue(stake.scrapValue * percent / 100);
    }

    /// <summary>An RPC handler's work: reads each of the RPC's references from the reader, then calls it.</summary>
    protected static void Handle(NetworkBehaviour target, FastBufferReader reader, string rpc)
    {
        var method = target.GetType().GetMethod(rpc);
        method.Invoke(target, method.GetParameters().Select(_ =>
        {
            reader.ReadValueSafe(out NetworkBehaviourReference reference);
            return (object)reference;
        }).ToArray());
    }
}

public class AtmMachine : InteractableCasinoComponent
{
    public Vector3 spawnOffset;

    public void Buy10(PlayerControllerB player) => BuyChipsServerRpc(player, 10);

    public void Buy50(PlayerControllerB player) => BuyChipsServerRpc(player, 50);

    public void Buy100(PlayerControllerB player) => BuyChipsServerRpc(player, 100);

    /// <summary>The casino's own purchase: a chip bag of that value.</summary>
    public void BuyChipsServerRpc(NetworkBehaviourReference player, int amount)
        => CasinoManager.Spawn("ChipBag", transform.position + spawnOffset, default).GetComponent<GrabbableObject>().SetScrapValue(amount);
}

public class SlotMachine : InteractableCasinoComponent
{
    public void StartGambleServerRpc(NetworkBehaviourReference player, NetworkBehaviourReference bag) => Settle(player, 200);

    public static void __rpc_handler_3409382145(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams) => Handle(target, reader, nameof(StartGambleServerRpc));
}

public class Roulette : InteractableCasinoComponent
{
    public void PlaceBetServerRpc(NetworkBehaviourReference player, NetworkBehaviourReference bag) => Settle(player, 0);

    public static void __rpc_handler_2110911173(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams) => Handle(target, reader, nameof(PlaceBetServerRpc));
}

public class TheWheel : InteractableCasinoComponent
{
    public void SpinWheelServerRpc(NetworkBehaviourReference player, NetworkBehaviourReference bag) => Settle(player, 150);

    public static void __rpc_handler_2663771076(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams) => Handle(target, reader, nameof(SpinWheelServerRpc));
}

public class Blackjack : InteractableCasinoComponent
{
    public void JoinGameServerRpc(NetworkBehaviourReference player, NetworkBehaviourReference bag) => Settle(player, 100);

    public static void __rpc_handler_3789166712(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams) => Handle(target, reader, nameof(JoinGameServerRpc));
}

public class BeerTap : InteractableCasinoComponent
{
    public void BuyBeerServerRpc(NetworkBehaviourReference player) => Settle(player, 90);

    public static void __rpc_handler_960726601(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams) => Handle(target, reader, nameof(BuyBeerServerRpc));
}

public class CigarBox : InteractableCasinoComponent
{
    public void BuyPipeServerRpc(NetworkBehaviourReference player) => Settle(player, 80);

    public static void __rpc_handler_1214396420(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams) => Handle(target, reader, nameof(BuyPipeServerRpc));
}
