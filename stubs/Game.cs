// Stand-in for the game's own classes and its save library, Easy Save 3 (ES3): the fields that the plug-in reads and the
// methods that it patches, each doing what the plug-in relies on.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GameNetcodeStuff;
using Newtonsoft.Json.Linq;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;
    public string currentSaveFileName = "LCSaveFile1";
    public PlayerControllerB localPlayerController;

    void Awake() => Instance = this;

    void Start() { }

    public void SaveGame() => SaveItemsInShip();

    /// <summary>Saves the name of every grabbable object that is not deactivated.</summary>
    public void SaveItemsInShip()
        => ES3.Save("shipGrabbableItems", FindObjectsOfType<GrabbableObject>().Where(item => !item.deactivated).Select(item => item.itemProperties.itemName).ToArray(), currentSaveFileName);

    /// <summary>
    /// An empty body; the game's method resets the values kept in the save file.
    /// </summary>
    public void ResetSavedGameValues() { }
}

public class StartOfRound : MonoBehaviour
{
    public static StartOfRound Instance;
    public bool shipHasLanded, shipIsLeaving;
    public SelectableLevel currentLevel;
    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];

    void Awake() => Instance = this;
}

public class SelectableLevel : ScriptableObject
{
    public string sceneName;
}

public class Item : ScriptableObject
{
    public string itemName;
    public bool isScrap;
}

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public int scrapValue;
    public bool deactivated;
    public PlayerControllerB playerHeldBy;

    public void SetScrapValue(int setValueTo) => scrapValue = setValueTo;
}

public class DepositItemsDesk : NetworkBehaviour
{
    public List<GrabbableObject> itemsOnCounter = new List<GrabbableObject>();

    /// <summary>
    /// Only despawns the items; the game's method also pays their value into the group's credits.
    /// </summary>
    public void SellItemsOnServer()
    {
        foreach (var item in itemsOnCounter)
            item.NetworkObject.Despawn();
        itemsOnCounter.Clear();
    }
}

public class HUDManager : MonoBehaviour
{
    public static HUDManager Instance;
    /// <summary>The last tip shown, as "header: body".</summary>
    public string tip = "";

    void Awake() => Instance = this;

    public void DisplayTip(string headerText, string bodyText, bool isWarning = false) => Console.WriteLine("[Tip] " + (tip = headerText + ": " + bodyText));
}

public class InteractEvent : UnityEvent<PlayerControllerB> { }

public class InteractTrigger : MonoBehaviour
{
    public string hoverTip = "", disabledHoverTip = "";
    public bool interactable = true;
    public InteractEvent onInteract = new InteractEvent();

    public void Interact(Transform playerTransform)
    {
        if (interactable)
            onInteract.Invoke(playerTransform.GetComponent<PlayerControllerB>());
    }
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public ulong actualClientId, playerSteamId;
        public bool isPlayerControlled = true, isPlayerDead;
        public GrabbableObject[] ItemSlots = new GrabbableObject[4];
        public int currentItemSlot;
        public InteractTrigger hoveringOverTrigger;
        public TextMeshProUGUI cursorTip;

        /// <summary>The interact ray: the nearest trigger within reach that is tagged "InteractTrigger" and has a collider.</summary>
        public void SetHoverTipAndCurrentInteractTrigger()
        {
            hoveringOverTrigger = FindObjectsOfType<InteractTrigger>()
                .Where(trigger => trigger.gameObject.tag == "InteractTrigger" && trigger.GetComponent<BoxCollider>() && Reach(trigger) < 1.5f)
                .OrderBy(Reach).FirstOrDefault();
            cursorTip.text = !hoveringOverTrigger ? "" : hoveringOverTrigger.interactable ? hoveringOverTrigger.hoverTip : hoveringOverTrigger.disabledHoverTip;
        }

        float Reach(InteractTrigger trigger) => Vector3.Distance(trigger.transform.position, transform.position);
    }
}

/// <summary>Values by key, in one JSON file a save file, beside the program.</summary>
public static class ES3
{
    static string Path(string filePath) => System.IO.Path.Combine(AppContext.BaseDirectory, filePath);

    static JObject Read(string filePath) => File.Exists(Path(filePath)) ? JObject.Parse(File.ReadAllText(Path(filePath))) : new JObject();

    public static void Save<T>(string key, T value, string filePath)
    {
        var values = Read(filePath);
        values[key] = JToken.FromObject(value);
        File.WriteAllText(Path(filePath), values.ToString());
    }

    public static T Load<T>(string key, string filePath, T defaultValue)
        => Read(filePath).TryGetValue(key, out var value) ? value.ToObject<T>() : defaultValue;
}
