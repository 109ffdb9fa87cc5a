/*
 * Makes two optional bird-form mods yield to admin-held animal forms, and registers the animal
 * console commands. Install finds each mod through the chainloader, resolves its network and form
 * types by reflection, patches three network methods, and records the form's End method and active
 * field. Yield then uses those records to end an active bird form on a player. The commands
 * tokenize the typed line and pass the arguments to Network.Command.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using Jotunn;
using Jotunn.Utils;
using UnityEngine;
using HarmonyLib;
using BepInEx.Bootstrap;
using System.IO;
using System.Reflection;
using AdminAnimals.Core;
namespace AdminAnimals {
 internal sealed class BirdCompatibility {
  readonly List<Tuple<Type,MethodInfo,FieldInfo>> forms=new List<Tuple<Type,MethodInfo,FieldInfo>>();
  /// <summary>
  /// A mod that is not loaded, or that lacks the network type, is skipped. A mod that is found but
  /// is missing any other member throws, which stops the install.
  /// </summary>
  internal void Install(Harmony harmony){foreach(string c in new[]{"lormelor.hearthbird","lormelor.hearthsort"}){PluginInfo i; if(!Chainloader.PluginInfos.TryGetValue(c,out i))continue; Assembly a=i.Instance.GetType().Assembly; Type network=a.GetType((c=="lormelor.hearthbird"?"HearthBird":"HearthSort")+".BirdNetwork"); if(network==null)continue; MethodInfo bird=AccessTools.Method(network,"IsBird"),toggle=AccessTools.Method(network,"Toggle"),request=AccessTools.Method(network,"RequestToggle"); Type form=a.GetType((c=="lormelor.hearthbird"?"HearthBird":"HearthSort")+".BirdForm"); MethodInfo end=AccessTools.Method(form,"End"); FieldInfo active=form==null?null:AccessTools.Field(form,"active"); if(bird==null||toggle==null||request==null||form==null||end==null||active==null)throw new InvalidOperationException("Installed bird mod has an unsupported API. Update it before using Admin Animals."); harmony.Patch(bird,postfix:new HarmonyMethod(typeof(BirdCompatibility),"IsBird")); harmony.Patch(toggle,prefix:new HarmonyMethod(typeof(BirdCompatibility),"Toggle")); harmony.Patch(request,prefix:new HarmonyMethod(typeof(BirdCompatibility),"Request")); forms.Add(Tuple.Create(form,end,active));}}
  /// <summary>
  /// Postfix: a player held in an animal form never counts as a bird.
  /// </summary>
  static void IsBird(Character player,ref bool __result){if(Plugin.Instance?.Network?.Locked(player)==true)__result=false;}
  /// <summary>
  /// Prefix: returning false skips the original method. Disabling always goes through, but enabling
  /// is blocked for a sender whose peer is locked.
  /// </summary>
  static bool Toggle(long sender,bool enable){return !enable || Plugin.Instance?.Network?.PeerLocked(sender)!=true;}
  /// <summary>
  /// When the local player is locked, this skips the original call, forces the result to false and
  /// tells the player why.
  /// </summary>
  static bool Request(ref bool __result){if(Plugin.Instance?.Network?.Locked(Player.m_localPlayer)!=true)return true;Plugin.Instance.Message("Your animal form is held by an admin.");__result=false;return false;}
  /// <summary>
  /// A two-parameter End gets (false, true) and a one-parameter End gets (false). Components that
  /// are missing or inactive are skipped.
  /// </summary>
  internal void Yield(Player p){foreach(Tuple<Type,MethodInfo,FieldInfo> f in forms){Component c=p.GetComponent(f.Item1);if(!c||!(f.Item3.GetValue(c) is bool b && b))continue;object[] a=f.Item2.GetParameters().Length==2?new object[]{false,true}:new object[]{false};f.Item2.Invoke(c,a);}}
 }
 internal static class Commands {
  internal static void Register(){new Terminal.ConsoleCommand("animalform","animalform <player> <animal|human> [seconds] | list | status | clearall. Tools disabled.",a=>Run(a,false));new Terminal.ConsoleCommand("animalplay","animalplay <player> <animal|human> [seconds]. Normal items and tools remain usable.",a=>Run(a,true));new Terminal.ConsoleCommand("animalsound","Make your current animal's native idle sound.",a=>Plugin.Instance.Network.RequestSound());}
  /// <summary>
  /// Skip(1) drops the command name itself. Any exception is shown in the console as its message.
  /// </summary>
  static void Run(Terminal.ConsoleEventArgs args,bool tools){try{string[] a=Rules.Tokens(args.FullLine).Skip(1).ToArray();if(a.Length==0){args.Context.AddString("Usage: "+(tools?"animalplay":"animalform")+" \"Player Name\" animal [seconds]. Omitted/0 duration means until admin release.");return;}Plugin.Instance.Network.Command(a,tools,args.Context);}catch(Exception e){args.Context.AddString(e.Message);}}}
}
