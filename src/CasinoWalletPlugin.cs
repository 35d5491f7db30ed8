/*
 * Runs a host-authoritative wallet: players pay from a personal wallet to withdraw casino money
 * bags at ATMs, then deposit those bags back. A single runtime object survives scene loads and
 * does its work every 0.35 seconds. On the server, that work loads and validates the per-save book
 * of bags, spawns any bags not yet delivered and sends snapshots to clients. On clients, it tags
 * bags using the latest snapshot. Clients send an ATM id and an amount to the server, which checks
 * position, cooldown and wager state before running Withdraw or CashIn. All per-session state is
 * dropped whenever the network manager or save slot changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using LethalCasino.Custom;
using Newtonsoft.Json;
using Galtavo.Economy;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;

namespace Galtavo.CasinoWallet;
public sealed class CasinoWalletPlugin:MonoBehaviour{
/// <summary>
/// SaveKey names the ES3 entry that holds the serialized book, and it is also passed with the
/// serialized book to every CrewWallet purchase and grant.
/// </summary>
public const string Id="galtavo.casinowallet",Version="1.1.1",SaveKey="Galtavo.CasinoWallet.v1";
/// <summary>
/// These settings serialize both the save data and network payloads: type names are never written,
/// metadata is ignored and nesting is capped at 12 levels.
/// </summary>
internal static readonly JsonSerializerSettings Json=new JsonSerializerSettings{TypeNameHandling=TypeNameHandling.None,MetadataPropertyHandling=MetadataPropertyHandling.Ignore,MaxDepth=12};
/// <summary>
/// The casino types are resolved by name through reflection, so every later lookup goes through
/// these Type values instead of compiled references.
/// </summary>
internal static readonly Type Atm=AccessTools.TypeByName("LethalCasino.Custom.AtmMachine"),Scrap=AccessTools.TypeByName("LethalCasino.Custom.CustomScrapController");
internal static readonly Type CasinoPlayer=AccessTools.TypeByName("LethalCasino.Custom.CustomPlayerController");
internal static readonly Type Interactable=AccessTools.TypeByName("LethalCasino.Custom.InteractableCasinoComponent");
const string Command="galtavo.casinowallet/1/command",State="galtavo.casinowallet/1/state";
internal static CasinoWalletPlugin Instance;
/// <summary>
/// slot is the save file name the loaded book belongs to. displayedBalance is -1 while there is no
/// baseline, so the first balance shown records no payout.
/// </summary>
NetworkManager network;string slot;Book book;float nextPoll,nextSync;long localBalance,displayedBalance=-1;Snapshot snapshot;
/// <summary>
/// live maps a bag id to its spawned item in this session, and delivered lists ids already spawned
/// so the poll loop does not spawn them again.
/// </summary>
readonly Dictionary<string,GrabbableObject> live=new Dictionary<string,GrabbableObject>();
readonly HashSet<string> delivered=new HashSet<string>();
/// <summary>
/// Holds the time of each client's last accepted command, used for a 0.5 second cooldown.
/// </summary>
readonly Dictionary<ulong,float> lastCommand=new Dictionary<ulong,float>();
readonly WalletHud hud=new WalletHud(Amount,()=>"+{0}");
ManualLogSource Logger=>CasinoWalletLoader.Log;
/// <summary>
/// Converts cents to two decimals with a comma separator, so 1050 becomes "10,50 BM".
/// </summary>
public static string Amount(long cents)=>(cents/100m).ToString("0.00",CultureInfo.GetCultureInfo("pl-PL"))+" BM";
[Serializable]internal sealed class Bag{public string Id="",Owner="";public int Value;}
[Serializable]internal sealed class Book{public List<Bag> Bags=new List<Bag>();}
internal static PlayerControllerB Local=>GameNetworkManager.Instance?GameNetworkManager.Instance.localPlayerController:null;
/// <summary>
/// Returns null when the player is missing or the slot index is outside ItemSlots.
/// </summary>
internal static GrabbableObject Held(PlayerControllerB player)=>player&&player.ItemSlots!=null&&player.currentItemSlot>=0&&player.currentItemSlot<player.ItemSlots.Length?player.ItemSlots[player.currentItemSlot]:null;
/// <summary>
/// Reads a bool field by reflection and returns false when the component is absent.
/// </summary>
internal static bool Flag(Component component,string field)=>component&&(bool)AccessTools.Field(component.GetType(),field).GetValue(component);
internal static bool Locked(GrabbableObject bag)=>bag&&Flag(bag.GetComponent(Scrap),"lockFromGambling");
internal static bool Gambling(PlayerControllerB player)=>player&&Flag(player.GetComponent(CasinoPlayer),"isGambling");
/// <summary>
/// Deposits clear the Id and zero the value, so a bag that has been cashed in no longer qualifies
/// here.
/// </summary>
internal static bool Money(GrabbableObject item)=>item&&item.GetComponent<MoneyBag>()&&!string.IsNullOrEmpty(item.GetComponent<MoneyBag>().Id)&&item.scrapValue>0;
static void SetField(Component component,string name,object value){if(component)AccessTools.Field(component.GetType(),name).SetValue(component,value);}
void Awake(){Instance=this;CrewWallet.Attach(gameObject);Logger.LogInfo("Casino Personal Wallet: 1 BM = 1 casino unit; scrap payments disabled.");}
/// <summary>
/// Does nothing if an instance exists, so repeated calls create at most one host object.
/// </summary>
internal static void EnsureRuntime() {
if (Instance) return;
GameObject host=new GameObject("Casino Personal Wallet Runtime");
DontDestroyOnLoad(host);
host.AddComponent<CasinoWalletPlugin>();
}
void Update(){
// A manager that is not listening or has no messaging layer counts as having no network.
var manager=NetworkManager.Singleton; if(!manager||!manager.IsListening||manager.CustomMessagingManager==null)manager=null;
if(manager!=network){
  // When the network changes, handlers are unregistered and every cache is reset before binding to
  // the new manager.
  Unbind();network=manager;slot=null;book=null;live.Clear();delivered.Clear();lastCommand.Clear();snapshot=null;nextPoll=nextSync=0;localBalance=0;displayedBalance=-1;
  if(network){network.CustomMessagingManager.RegisterNamedMessageHandler(Command,ReceiveCommand);network.CustomMessagingManager.RegisterNamedMessageHandler(State,ReceiveState);}
}
if(!network){hud.Clear();return;}
// Uses unscaled time so polling continues when the time scale is changed.
if(Time.unscaledTime>=nextPoll){
  nextPoll=Time.unscaledTime+.35f;

  foreach(var atm in FindObjectsOfType(Atm).Cast<Component>())ConfigureAtm(atm);
  if(network.IsServer&&Ready()){
  RefreshBook();var anchor=FindObjectsOfType(Atm).Cast<Component>().FirstOrDefault();
  // Bags are only spawned while the ship is landed and not leaving, for entries with positive
  // value whose owner is currently playing.
  if(anchor&&StartOfRound.Instance.shipHasLanded&&!StartOfRound.Instance.shipIsLeaving)
    foreach(var entry in book.Bags.Where(b=>b.Value>0&&!delivered.Contains(b.Id)).ToArray())if(FindPlayer(entry.Owner))Deliver(anchor,entry);
  // Every connected client receives a fresh snapshot once per second.
  if(Time.unscaledTime>=nextSync){nextSync=Time.unscaledTime+1f;foreach(var client in network.ConnectedClientsIds)Publish(client);}
}else ApplySnapshot();
}
// The HUD is skipped entirely when either of these two plugins is loaded.
if(!Chainloader.PluginInfos.ContainsKey("galtavo.companygym")&&!Chainloader.PluginInfos.ContainsKey("galtavo.zabkowysklep")){
  var ready=network.IsServer?Ready()&&CrewWallet.Key(Local)!=null:snapshot!=null&&snapshot.WalletReady;
  if(!ready){hud.Clear();displayedBalance=-1;return;}
  var display=network.IsServer?CrewWallet.Balance(Local):localBalance;
  // Any rise shows as a payout, so a balance moving from 500 to 1500 records 1000.
  if(displayedBalance>=0&&display>displayedBalance)hud.RecordPayout(display-displayedBalance);
  displayedBalance=display;
  hud.Update(Local,display);
}
}
bool Ready(){
if(!network||!network.IsServer||!CrewWallet.IsActive)return false;
// The book is reloaded only when the save file name changes; otherwise the cached load result is
// reused.
var next=GameNetworkManager.Instance.currentSaveFileName;if(slot==next)return book!=null;
slot=next;book=null;live.Clear();delivered.Clear();
// The default empty bag list is used when the slot has no entry yet.
try{var converted=JsonConvert.DeserializeObject<Book>(ES3.Load(SaveKey,slot,"{\"Bags\":[]}"),Json);
// A book is rejected if it has more than 4096 bags, an id that is not a 32-digit "N" GUID, an
// empty owner or one over 150 characters, a negative value, or duplicate ids. Because slot is
// already updated, the load is not retried until the slot changes.
if(converted?.Bags==null||converted.Bags.Count>4096||converted.Bags.Any(b=>b==null||!Guid.TryParseExact(b.Id,"N",out _)||string.IsNullOrEmpty(b.Owner)||b.Owner.Length>150||b.Value<0)||converted.Bags.GroupBy(b=>b.Id).Any(g=>g.Count()>1))throw new FormatException("Invalid casino wallet save.");
book=converted;}
catch(Exception exception){Logger.LogError(exception);}
return book!=null;
}
static PlayerControllerB FindPlayer(ulong client)=>StartOfRound.Instance?StartOfRound.Instance.allPlayerScripts.FirstOrDefault(p=>p&&p.isPlayerControlled&&p.actualClientId==client):null;
/// <summary>
/// Matches players by wallet key, so an owner is found again even if their client id changes.
/// </summary>
static PlayerControllerB FindPlayer(string key)=>StartOfRound.Instance?StartOfRound.Instance.allPlayerScripts.FirstOrDefault(p=>p&&p.isPlayerControlled&&CrewWallet.Key(p)==key):null;
/// <summary>
/// Only the local player can issue requests. The host executes them directly, while a client sends
/// an 8-byte ATM id followed by a 4-byte amount to the server.
/// </summary>
internal void Request(Component atm,PlayerControllerB player,int amount){
if(!network||player!=Local||!atm||!atm.GetComponent<NetworkObject>()||!atm.GetComponent<NetworkObject>().IsSpawned)return;ulong atmId=atm.GetComponent<NetworkObject>().NetworkObjectId;
if(network.IsServer)Execute(network.LocalClientId,atmId,amount);
else using(var writer=new FastBufferWriter(16,Allocator.Temp)){writer.WriteValueSafe(atmId);writer.WriteValueSafe(amount);network.CustomMessagingManager.SendNamedMessage(Command,NetworkManager.ServerClientId,writer);}
}
void ReceiveCommand(ulong sender,FastBufferReader reader){
// Any message whose remaining length is not exactly 12 bytes is dropped.
if(!network||!network.IsServer||reader.Length-reader.Position!=12)return;reader.ReadValueSafe(out ulong atmId);reader.ReadValueSafe(out int amount);Execute(sender,atmId,amount);
}
/// <summary>
/// An amount of 0 means a deposit, measured from the ATM's DepositRoot with a 4-unit limit;
/// withdrawals are measured from the ATM with a 6-unit limit. Requests are only accepted on the
/// company building level while the ship is landed.
/// </summary>
void Execute(ulong sender,ulong atmId,int amount){
if(!Ready()||!network.ConnectedClients.ContainsKey(sender)||!network.SpawnManager.SpawnedObjects.TryGetValue(atmId,out var networked)||!networked.GetComponent(Atm))return;
var player=FindPlayer(sender);var round=StartOfRound.Instance;if(!player||player.isPlayerDead||!round.shipHasLanded||round.shipIsLeaving||round.currentLevel.sceneName!="CompanyBuilding")return;
var terminal=networked.GetComponent<WalletAtm>();var point=amount==0&&terminal&&terminal.DepositRoot?terminal.DepositRoot.transform.position:networked.transform.position;if(amount==0&&(!terminal||!terminal.DepositRoot)||Vector3.Distance(player.transform.position,point)>(amount==0?4:6))return;
// The timestamp is stored before the wager check, so rejected attempts also start the cooldown.
if(lastCommand.TryGetValue(sender,out float last)&&Time.unscaledTime<last+.5f)return;lastCommand[sender]=Time.unscaledTime;
if(Gambling(player)||Locked(Held(player))){Publish(sender,"Finish your wager before using a wallet machine.");return;}
// Only withdrawals of 10, 50 or 100 are handled; any other nonzero amount does nothing.
try{if(amount==0)CashIn(sender,player);else if(amount==10||amount==50||amount==100)Withdraw(sender,player,networked.GetComponent(Atm),amount);}
catch(Exception exception){Logger.LogError(exception);Publish(sender,"Unable to save this exchange. Try again.");}
}
/// <summary>
/// The new entry goes into a copy of the book, which is committed only if the purchase succeeds. A
/// 50 withdrawal costs 5000 cents, shown as "50,00 BM".
/// </summary>
void Withdraw(ulong sender,PlayerControllerB player,Component atm,int amount){
RefreshBook();if(book.Bags.Count>=4096){Publish(sender,"Deposit some bags before making another withdrawal.");return;}
string key=CrewWallet.Key(player);if(key==null){Publish(sender,"Your personal wallet is synchronizing.");return;}
var next=CopyBook();var entry=new Bag{Id=Guid.NewGuid().ToString("N"),Owner=key,Value=amount};next.Bags.Add(entry);
if(!CrewWallet.TryPurchase(player,amount*100L,SaveKey,JsonConvert.SerializeObject(next,Json))){Publish(sender,"Insufficient personal funds. Cost: "+Amount(amount*100L)+".");return;}
book=next;Deliver(atm,entry);Publish(sender,"Money bag withdrawn: "+amount+". Cost: "+Amount(amount*100L)+".");
}
/// <summary>
/// The held bag must be the exact object registered under its id and must not be locked in a wager.
/// </summary>
void CashIn(ulong sender,PlayerControllerB player) {
GrabbableObject bag=Held(player);if(!Money(bag)){Publish(sender,"Hold a money bag withdrawn from a casino ATM.");return;}
MoneyBag tag=bag.GetComponent<MoneyBag>();if(!live.TryGetValue(tag.Id,out GrabbableObject registered)||registered!=bag||Locked(bag))return;
RefreshBook();var next=CopyBook();var entry=next.Bags.Find(b=>b.Id==tag.Id);if(entry==null||entry.Value<=0)return;
int amount=entry.Value;next.Bags.Remove(entry);
// The grant is keyed by the bag id, and the copy without the entry is committed only on success,
// so a failed deposit keeps the bag.
if(!CrewWallet.TryGrantBatch("casino:"+entry.Id,new[]{CrewWallet.Key(player)},amount*100L,SaveKey,JsonConvert.SerializeObject(next,Json))){Publish(sender,"Deposit failed. Your money bag has been kept.");return;}
// Clearing the tag and zeroing the value stops the bag from counting as money before it is
// despawned.
book=next;live.Remove(entry.Id);delivered.Add(entry.Id);tag.Id="";bag.scrapValue=0;
var manager=FindObjectsOfType<CasinoManager>().FirstOrDefault();
if(manager)manager.DespawnCasinoItemServerRpc(bag,false);
Publish(sender,"Deposited into your personal wallet: "+Amount(amount*100L)+".");
}
/// <summary>
/// A deep copy, so changes to the working book never reach the live book before commit.
/// </summary>
Book CopyBook()=>new Book{Bags=book.Bags.Select(b=>new Bag{Id=b.Id,Owner=b.Owner,Value=b.Value}).ToList()};
void Deliver(Component atm,Bag entry){
GameObject spawned=null;
try{
var offset=(Vector3)AccessTools.Field(Atm,"spawnOffset").GetValue(atm);
// Spawns at the ATM's offset with random jitter of up to 0.6 on x and 0.3 on z.
spawned=CasinoManager.Spawn("ChipBag",atm.transform.position+offset+new Vector3(UnityEngine.Random.Range(-.6f,.6f),0,UnityEngine.Random.Range(-.3f,.3f)),Quaternion.Euler(0,90,0));
var grabbable=spawned.GetComponent<GrabbableObject>();
if(!grabbable||!grabbable.NetworkObject||!grabbable.NetworkObject.IsSpawned)throw new InvalidOperationException("Casino bag did not spawn.");Mark(grabbable,entry.Id,entry.Value);CasinoManager.ChipBags.Add(spawned);live.Add(entry.Id,grabbable);delivered.Add(entry.Id);
foreach(var client in network.ConnectedClientsIds)Publish(client);
}catch(Exception exception){
// A spawn that only half succeeded is removed. Since the id was never added to delivered, the poll
// loop tries again later.
if(spawned){var networked=spawned.GetComponent<NetworkObject>();if(networked&&networked.IsSpawned)networked.Despawn();else Destroy(spawned);}
Logger.LogError("Bag delivery retained for retry: "+exception);
}
}
static void Mark(GrabbableObject item,string id,int value){
var tag=item.GetComponent<MoneyBag>()??item.gameObject.AddComponent<MoneyBag>();tag.Id=id;
// Item properties are cloned once per bag, so renaming it does not change the shared item asset.
if(tag.Properties==null){tag.Properties=UnityEngine.Object.Instantiate(item.itemProperties);tag.Properties.itemName="Money bag";tag.Properties.isScrap=true;item.itemProperties=tag.Properties;}
// The scrap value is only written when it differs from the book value.
SetField(item.GetComponent(Scrap)??item.gameObject.AddComponent(Scrap),"destroyOnZeroValue",true);if(item.scrapValue!=value)item.SetScrapValue(value);
}
void RefreshBook(){
if(book==null)return;
// Each value follows its live item, a destroyed item counts as 0, and the owner becomes whoever
// holds the bag if that player has a wallet key.
foreach(var entry in book.Bags) if(live.TryGetValue(entry.Id,out GrabbableObject item)){if(!item){entry.Value=0;continue;}entry.Value=Math.Max(0,item.scrapValue);if(item.playerHeldBy&&CrewWallet.Key(item.playerHeldBy)!=null)entry.Owner=CrewWallet.Key(item.playerHeldBy);}
// Zero-value entries are dropped unless their live item still exists and is locked in a wager.
book.Bags.RemoveAll(b=>b.Value<=0&&(!live.TryGetValue(b.Id,out GrabbableObject item)||!item||!Locked(item)));
}
/// <summary>
/// Saves nothing unless the book for the current slot loaded successfully.
/// </summary>
internal void Save(){ if(!Ready())return;RefreshBook();ES3.Save(SaveKey,JsonConvert.SerializeObject(book,Json),slot); }
internal void RecordValue(GrabbableObject item){
// Only bags spawned in this session are tracked; their new value is stored and saved at once.
if(!network||!network.IsServer||book==null||!item)return;MoneyBag tag=item.GetComponent<MoneyBag>();if(!tag||!live.ContainsKey(tag.Id))return;
var entry=book.Bags.Find(b=>b.Id==tag.Id);if(entry!=null)entry.Value=Math.Max(0,item.scrapValue);Save();
}
internal void Sold(string[] ids){
if(!network||!network.IsServer||book==null||ids==null||ids.Length==0)return;
// Removes the sold ids from both the book and the live map before saving.
book.Bags.RemoveAll(b=>ids.Contains(b.Id));foreach(var id in ids)live.Remove(id);Save();
}
[Serializable]sealed class BagState{public ulong Network;public string Id;public int Value;}
[Serializable]sealed class Snapshot{public long Balance;public bool WalletReady;public List<BagState> Bags=new List<BagState>();public string Notice="";}
/// <summary>
/// Players without a wallet key get a balance of 0 and WalletReady set to false. A snapshot for the
/// host's own client updates localBalance directly instead of being sent over the network.
/// </summary>
void Publish(ulong client,string notice=""){
if(!network||!network.IsServer||book==null)return;var player=FindPlayer(client);var ready=CrewWallet.IsActive&&player&&CrewWallet.Key(player)!=null;
var state=new Snapshot{Balance=ready?CrewWallet.Balance(player):0,WalletReady=ready,Notice=notice};
foreach(var entry in live) if(entry.Value&&entry.Value.NetworkObject&&entry.Value.NetworkObject.IsSpawned&&Money(entry.Value))state.Bags.Add(new BagState{Network=entry.Value.NetworkObjectId,Id=entry.Key,Value=entry.Value.scrapValue});
if(client==network.LocalClientId){localBalance=state.Balance;if(notice.Length>0)Notice(notice);return;}
string payload=JsonConvert.SerializeObject(state,Json);
// The buffer can grow up to 1 MiB, and fragmented reliable delivery carries large payloads.
using(var writer=new FastBufferWriter(1024,Allocator.Temp,1048576)){writer.WriteValueSafe(payload,false);network.CustomMessagingManager.SendNamedMessage(State,client,writer,NetworkDelivery.ReliableFragmentedSequenced);}
}
void ReceiveState(ulong sender,FastBufferReader reader){
// Only the server is accepted as a sender, and oversized messages are ignored.
if(!network||network.IsServer||sender!=NetworkManager.ServerClientId||reader.Length>1048576)return;
// A snapshot is dropped if it has a negative balance, more than 4096 bags, or any bag with no
// value or a malformed id.
try{reader.ReadValueSafe(out string payload,false);var state=JsonConvert.DeserializeObject<Snapshot>(payload,Json);if(state?.Bags==null||state.Balance<0||state.Bags.Count>4096||state.Bags.Any(b=>b==null||b.Value<=0||!Guid.TryParseExact(b.Id,"N",out _)))return;snapshot=state;localBalance=state.Balance;ApplySnapshot();if(!string.IsNullOrEmpty(state.Notice))Notice(state.Notice);}
catch(Exception exception){Logger.LogWarning("Invalid wallet state: "+exception.Message);}
}
void ApplySnapshot(){
if(snapshot==null||!network||network.IsServer)return;
// Each bag whose network object exists locally is tagged and removed from the list. The rest are
// retried on later polls until their objects spawn.
foreach(var state in snapshot.Bags.ToArray()) if(network.SpawnManager.SpawnedObjects.TryGetValue(state.Network,out var networked)){var item=networked.GetComponent<GrabbableObject>();if(item){Mark(item,state.Id,state.Value);snapshot.Bags.Remove(state);}}
}
internal static void Notice(string message){ if(HUDManager.Instance)HUDManager.Instance.DisplayTip("Casino Wallet",message); }
internal void ConfigureAtm(Component atm){
// An attached WalletAtm marks an ATM as already configured, so each one is set up only once.
if(!atm||!atm.GetComponent<NetworkObject>()||!atm.GetComponent<NetworkObject>().IsSpawned||atm.GetComponent<WalletAtm>())return;
atm.gameObject.AddComponent<WalletAtm>().Initialize(atm);
// Interactables stop requiring scrap and stop showing scrap value in hover tips.
foreach(var component in atm.GetComponentsInChildren(Interactable,true).Cast<Component>()){SetField(component,"requireScrap",false);SetField(component,"hoverTipCurrentScrapValue",false);}
foreach(int amount in new[]{10,50,100}){var trigger=atm.transform.Find("Buy"+amount).GetComponent<InteractTrigger>();trigger.hoverTip="Withdraw "+amount+" for "+amount+" BM : [E]";trigger.disabledHoverTip=trigger.hoverTip;trigger.interactable=true;}
}
void Unbind(){if(network&&network.CustomMessagingManager!=null){network.CustomMessagingManager.UnregisterNamedMessageHandler(Command);network.CustomMessagingManager.UnregisterNamedMessageHandler(State);}}
void OnDestroy(){ Unbind(); hud.Dispose(); if(Instance==this)Instance=null; }
internal void ResetBook(){
if(!network||!network.IsServer)return;
// Despawns every live bag before emptying the book, then saves the empty book to the current save
// file at once.
foreach(var item in live.Values.ToArray())if(item&&item.NetworkObject&&item.NetworkObject.IsSpawned)item.NetworkObject.Despawn();
book=new Book();live.Clear();delivered.Clear();
var manager=GameNetworkManager.Instance;if(manager&&!string.IsNullOrEmpty(manager.currentSaveFileName))ES3.Save(SaveKey,JsonConvert.SerializeObject(book,Json),manager.currentSaveFileName);
}
}
