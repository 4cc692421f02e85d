using System;
using Example;
using FreddyEnemy.AI;
using REPOLib.Modules;
using UnityEngine;

// BepInEx loads the plugin.
FreddyHost.LoadPlugin();
foreach (var setup in Enemies.Registered) Console.WriteLine($"Registered enemy: {setup.name}");

// R.E.P.O. generates a level with one local player, spawns Freddy, and runs the frames.
FreddyHost.BuildLevel();
var player = FreddyHost.BuildPlayer(new Vector3(6f, 0f, 6f));
var freddy = FreddyHost.BuildFreddy(Vector3.zero);

var shown = (EnemyFreddy.State)(-1);
void ShowState()
{
    if (freddy.CurrentState == shown) return;
    shown = freddy.CurrentState;
    Console.WriteLine($"{FreddyHost.Now,6:F2}s  {shown}");
}

FreddyHost.Spawn(freddy);
FreddyHost.StepUntil(() => freddy.CurrentState == EnemyFreddy.State.Roam, 20f, ShowState);

// His vision catches sight of the player.
freddy.Enemy.Vision.onVisionTriggeredPlayer = player;
freddy.OnSeenPlayer();
FreddyHost.StepUntil(() => false, 30f, ShowState);

Console.WriteLine($"Player health: {player.playerHealth.health}");
