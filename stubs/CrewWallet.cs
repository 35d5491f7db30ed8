// Replaces Galtavo.Economy.CrewWallet, the maker's crew-wallet library, which this repository does not hold: a balance in
// cents per player key, kept with the applied grant ids in the current save file through ES3.
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace Galtavo.Economy;

public static class CrewWallet
{
    const string BalancesKey = "Galtavo.Economy.Balances", GrantsKey = "Galtavo.Economy.Grants";
    static GameObject host;

    static string SaveFile => GameNetworkManager.Instance ? GameNetworkManager.Instance.currentSaveFileName : null;

    /// <summary>The runtime object that the wallet lives on.</summary>
    public static void Attach(GameObject runtime) => host = runtime;

    public static bool IsActive => host && NetworkManager.Singleton && NetworkManager.Singleton.IsServer && !string.IsNullOrEmpty(SaveFile);

    /// <summary>The player's lasting key, from the Steam id; null while that is not known.</summary>
    public static string Key(PlayerControllerB player) => player && player.playerSteamId != 0 ? "steam:" + player.playerSteamId : null;

    public static long Balance(PlayerControllerB player)
        => IsActive && Key(player) is string key && Balances().TryGetValue(key, out var cents) ? cents : 0;

    /// <summary>Takes the cents and saves the balances with the payload; without a key or the funds nothing changes.</summary>
    public static bool TryPurchase(PlayerControllerB player, long cents, string saveKey, string payload)
        => Key(player) is string key && Balance(player) >= cents && Commit(new[] { key }, -cents, null, saveKey, payload);

    /// <summary>Adds the cents to each key's balance; a grant id is applied once.</summary>
    public static bool TryGrantBatch(string grantId, IEnumerable<string> keys, long cents, string saveKey, string payload)
        => IsActive && keys.All(key => key != null) && Commit(keys, cents, grantId, saveKey, payload);

    static Dictionary<string, long> Balances() => ES3.Load(BalancesKey, SaveFile, new Dictionary<string, long>());

    /// <summary>Refuses a grant id that was applied already.</summary>
    static bool Commit(IEnumerable<string> keys, long cents, string grantId, string saveKey, string payload)
    {
        var grants = ES3.Load(GrantsKey, SaveFile, new HashSet<string>());
        if (grantId != null && !grants.Add(grantId))
            return false;
        var balances = Balances();
        foreach (var key in keys)
            balances[key] = (balances.TryGetValue(key, out var before) ? before : 0) + cents;
        ES3.Save(saveKey, payload, SaveFile);
        ES3.Save(GrantsKey, grants, SaveFile);
        ES3.Save(BalancesKey, balances, SaveFile);
        return true;
    }
}
