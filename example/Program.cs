// The host's part: loads the plug-in as the loader would, feeds the stand-in game a few made-up
// catalog entries, asks for some descriptions, prints what came back, and unloads the plug-in.
using System;
using FendaRelExample;
using RoR2;
using UnityEngine;

var game = new MadeUpGame();
// Load runs first so the plug-in's hooks on onLoad and onStartClientGlobal exist before
// LoadCatalogs and StartClient raise those events.
game.Load(typeof(FendaRel.FendaRelPlugin).Assembly);
game.LoadCatalogs();
game.StartClient();

// Descriptions are read through GetLocalizedStringByToken, which plug-in hooks such as
// OperatorChanges.Description can replace; any token no hook answers falls through to the original
// method.
var language = new Language();
Console.WriteLine();
foreach (var token in new[] { "HUNTRESS_UTILITY_DESCRIPTION", "ENGI_SECONDARY_DESCRIPTION", "LOADER_SECONDARY_DESCRIPTION", "TOOLBOT_PRIMARY_ALT2_DESCRIPTION", "COMMANDO_PRIMARY_DESCRIPTION" })
    Console.WriteLine($"{token}: {language.GetLocalizedStringByToken(token)}");

// Values are read from the live objects at each call, so comparing the two printouts shows what
// the plug-in's disposal restored.
void PrintValues(string when)
{
    var engineer = game.EngiBody.GetComponent<CharacterBody>();
    var loader = game.LoaderBody.GetComponent<CharacterBody>();
    Console.WriteLine();
    Console.WriteLine($"Values {when}:");
    Console.WriteLine($"  Huntress Blink cooldown: {game.Blink.baseRechargeInterval} s");
    Console.WriteLine($"  Bandit Blast stock: {game.BanditRifle.baseMaxStock}");
    Console.WriteLine($"  Engineer damage: {engineer.baseDamage} (+{engineer.levelDamage}/level)");
    Console.WriteLine($"  Loader health and armor: {loader.baseMaxHealth}, {loader.baseArmor}");
    Console.WriteLine($"  MUL-T acceleration: {game.ToolbotBody.GetComponent<CharacterBody>().baseAcceleration}");
    Console.WriteLine($"  Acrid Neurotoxin cooldown: {game.Neurotoxin.baseRechargeInterval} s");
    Console.WriteLine($"  Artificer utility slot: {game.MageUtility.variants[0].skillDef.skillNameToken}");
    Console.WriteLine($"  Arrow Rain damage coefficient: {EntityStates.Huntress.ArrowRain.damageCoefficient}");
}

PrintValues("with the plug-in loaded");
// Destroying the host runs FendaRelPlugin.OnDestroy, which disposes every change before the second
// printout.
game.Unload();
PrintValues("after the plug-in was destroyed");
