using System;
using GameNetcodeStuff;
using TMPro;
using UnityEngine;

namespace Galtavo.CasinoWallet;

/// <summary>
/// The balance on the HUD, in a text beside the local player's cursor tip, with the latest payout
/// under it for a few seconds.
/// </summary>
internal sealed class WalletHud
{
    private readonly Func<long, string> amount;
    private readonly Func<string> payoutFormat;
    private TextMeshProUGUI text;
    private string payout;
    private float payoutUntil;

    internal WalletHud(Func<long, string> amount, Func<string> payoutFormat)
    {
        this.amount = amount;
        this.payoutFormat = payoutFormat;
    }

    internal void Update(PlayerControllerB local, long cents)
    {
        if (!local || !local.cursorTip)
            return;
        // Made once, and again only when the HUD that held it is gone.
        if (!text)
        {
            text = new GameObject("Casino Wallet HUD").AddComponent<TextMeshProUGUI>();
            text.transform.SetParent(local.cursorTip.transform.parent, false);
        }
        text.enabled = true;
        text.text = Time.unscaledTime < payoutUntil ? amount(cents) + "\n" + payout : amount(cents);
    }

    internal void RecordPayout(long cents)
    {
        payout = string.Format(payoutFormat(), amount(cents));
        payoutUntil = Time.unscaledTime + 3f;
    }

    internal void Clear()
    {
        if (text)
            text.enabled = false;
    }

    internal void Dispose()
    {
        if (text)
            UnityEngine.Object.Destroy(text.gameObject);
    }
}
