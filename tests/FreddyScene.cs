/*
 * Sets up the shared starting point for the Freddy tests and the steps that lead into his later
 * states. The constructor first resets every static the scene relies on: the scene, registered
 * enemies, effect log, game director, multiplayer and master-client flags, and the idle pause. It
 * then loads the plugin and builds the level, player and Freddy. Without that reset, statics from
 * one test would carry into the next, which is also why the assembly attribute turns off parallel
 * test runs. The helpers step the host clock and build on one another: Idle spawns and waits,
 * Haywire adds a sighting, and Attack keeps re-sighting until he attacks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Example;
using FreddyEnemy.AI;
using FreddyEnemy.Utils;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;
using Xunit;
using State = FreddyEnemy.AI.EnemyFreddy.State;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    // A fresh scene for each test: the plugin loaded, the example's level, player and Freddy.
    public abstract class FreddyScene
    {
        protected readonly FreddyEnemy.FreddyEnemy Plugin;
        protected readonly PlayerAvatar Player;
        protected readonly EnemyFreddy Freddy;

        protected FreddyScene()
        {
            Scene.Clear();
            Enemies.Registered.Clear();
            EffectLog.Last.Clear();
            GameDirector.instance = new GameDirector();
            GameManager.multiplayer = false;
            PhotonNetwork.IsMasterClient = false;
            SemiFunc.spawnIdlePause = false;

            Plugin = FreddyHost.LoadPlugin();
            FreddyHost.BuildLevel();
            Player = FreddyHost.BuildPlayer(new Vector3(6f, 0f, 6f));
            Freddy = FreddyHost.BuildFreddy(Vector3.zero);
        }

        protected Transform RevealPlane => Freddy.GetComponent<CloakTest>().revealPlane;
        protected Material EyeMaterial => Part("Eyes").GetComponent<Renderer>().sharedMaterial;
        protected Dictionary<string, object> Anim => Freddy.animator.animator.parameters;
        protected Dictionary<string, object> Hallucination => Freddy.hallucinationAnimator.parameters;
        protected EnemyNavMeshAgent Agent => Freddy.Enemy.NavMeshAgent;

        /// <summary>
        /// Searches inactive children too, and First throws when no part has that name.
        /// </summary>
        protected GameObject Part(string name) =>
            Freddy.GetComponentsInChildren<Transform>(true).First(t => t.gameObject.name == name).gameObject;

        /// <summary>
        /// On timeout the assertion message gives the state he reached instead.
        /// </summary>
        protected void Until(State state, float maxSeconds, Action onFrame = null) =>
            Assert.True(FreddyHost.StepUntil(() => Freddy.CurrentState == state, maxSeconds, onFrame), $"not {state} within {maxSeconds} s, but {Freddy.CurrentState}");

        /// <summary>
        /// The condition is never true, so the clock always runs the full number of seconds.
        /// </summary>
        protected static void Stepped(float seconds) => FreddyHost.StepUntil(() => false, seconds);

        protected void SeePlayer()
        {
            Freddy.Enemy.Vision.onVisionTriggeredPlayer = Player;
            Freddy.OnSeenPlayer();
        }

        // Sees the player again whenever he goes back to roaming.
        protected void SeePlayerWhenRoaming()
        {
            if (Freddy.CurrentState is State.Idle or State.Roam) SeePlayer();
        }

        protected void Idle()
        {
            FreddyHost.Spawn(Freddy);
            Until(State.Idle, 6f);
        }

        protected void Haywire()
        {
            Idle();
            SeePlayer();
            Until(State.Haywire, 6f);
        }

        protected void Attack()
        {
            Haywire();
            // Each time he drops back to Idle or Roam before attacking, the player is seen again,
            // so the 400 s limit is a bound and not an expected length.
            Until(State.Attack, 400f, SeePlayerWhenRoaming);
            FreddyHost.Step();
        }
    }
}
