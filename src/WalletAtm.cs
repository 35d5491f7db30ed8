using UnityEngine;

namespace Galtavo.CasinoWallet;

/// <summary>
/// Marks a configured ATM and holds its deposit point, which a player uses as the Buy buttons are
/// used.
/// </summary>
internal sealed class WalletAtm : MonoBehaviour
{
    internal GameObject DepositRoot;

    internal void Initialize(Component atm)
    {
        // The layer, tag and collider of a Buy button let the game's interact ray find the point.
        var button = atm.transform.Find("Buy10").gameObject;
        DepositRoot = new GameObject("Casino Wallet Deposit") { layer = button.layer, tag = button.tag };
        DepositRoot.transform.SetParent(atm.transform);
        DepositRoot.transform.position = atm.transform.position + new Vector3(0, 1, -1);
        DepositRoot.AddComponent<BoxCollider>();
        var trigger = DepositRoot.AddComponent<InteractTrigger>();
        trigger.hoverTip = trigger.disabledHoverTip = "Deposit money bag : [E]";
        trigger.interactable = true;
        // Amount 0 is the deposit.
        trigger.onInteract.AddListener(player => CasinoWalletPlugin.Instance.Request(atm, player, 0));
    }
}
