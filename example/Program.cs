// The start: the host's part of a game with one player, who buys a shockwave grenade, winds it up
// and throws it at the floor a few metres ahead, and is launched by the blast.
using System;
using System.Linq;
using BepInEx.Logging;
using Example;
using TMPro;
using UnityEngine;

Game.Boot();
Game game = Game.Start();
var grenade = game.Buy(new Vector3(0f, 0f, 1f));
Engine.Run(1f);
Game.Hold(game.Me, grenade);
Game.Aim(game.Me, 10f);
Engine.Frame();
Console.WriteLine($"Example: control tip \"{game.Hud.controlTipLines[0].text}\"");
Game.Throw(grenade, 30);

float peak = 0f;
bool ring = false;
for (int i = 0; i < 60 * 12 && !ManualLogSource.Lines.Any(l => l.Contains("landed after")); i++)
{
    Engine.Frame();
    peak = Mathf.Max(peak, game.Me.transform.position.y);
    ring |= UnityEngine.Object.FindObjectsOfType<GameObject>().Any(g => g.name == "ShockwaveRingFx");
}
Engine.Run(1f);
var badge = game.Hud.itemSlotIconFrames[0].GetComponentInChildren<TextMeshProUGUI>(true);
Console.WriteLine($"Example: sounds played: {string.Join(", ", AudioSource.Played.Select(p => p.clip.name).Distinct())}; " +
    $"ring shown: {ring}; screen shakes: {string.Join(", ", game.Hud.Shakes)}");
Console.WriteLine($"Example: peak height {peak:F2} m, landed at {game.Me.transform.position}, health {game.Me.health}, " +
    $"charges left on the hotbar: {badge?.text}");
