/*
 * Drives Freddy through his states by stepping the host clock and checks what each state leaves
 * behind. The checks cover the state, the agent's destination, the reveal plane's depth, eye
 * colours, animator and hallucination parameters, colliders, player health and which effects the
 * effect log recorded. Each test class inherits a fresh scene from FreddyScene's constructor. Most
 * tests reach their starting state through its Idle, Haywire or Attack helpers and then step on
 * from there. Timings are checked as windows that leave a little slack around the frame steps.
 */
using System.Collections.Generic;
using System.Linq;
using Example;
using FreddyEnemy.Utils;
using HarmonyLib;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;
using Xunit;
using State = FreddyEnemy.AI.EnemyFreddy.State;

namespace Tests
{
    public class PluginTests : FreddyScene
    {
        [Fact]
        public void LoadingRegistersFreddyBindsTheSettingAndPatches()
        {
            // Single also proves that exactly one enemy was registered, which holds because the
            // scene constructor clears the list before loading.
            Assert.Equal("Enemy - Freddy Fazbear", Enemies.Registered.Single().name);
            Assert.True(FreddyEnemy.FreddyEnemy.useFlashingScreen.Value);
            Assert.Equal("GalteRo.FreddyEnemy", Plugin.Harmony.Id);

            Plugin.Unpatch();
            // Unpatch must remove every patch filed under the plugin's Harmony id, not just some
            // of them.
            Assert.False(Harmony.HasAnyPatches(Plugin.Harmony.Id));
        }
    }

    public class SpawnAndIdleTests : FreddyScene
    {
        [Fact]
        public void SpawnFadesInThenIdlesWithIdleBreakersThenRoams()
        {
            FreddyHost.Spawn(Freddy);
            FreddyHost.Step();
            FreddyHost.Step();
            Assert.True((bool)Anim["Spawn"]);
            Assert.Equal(State.Spawn, Freddy.CurrentState);
            Assert.Equal(1f, RevealPlane.localPosition.z);
            Assert.True(Freddy.playerCollider.enabled);

            float spawned = FreddyHost.Now;
            Until(State.Idle, 6f);
            // The spawn fade takes about 5 s; the 0.1 s window on each side absorbs the frame
            // step.
            Assert.InRange(FreddyHost.Now - spawned, 4.9f, 5.1f);
            Assert.Equal(-1f, RevealPlane.localPosition.z);

            // An idle breaker has to fire within 4 s while he is still idling, and roaming must
            // follow within another 4.5 s.
            Assert.True(FreddyHost.StepUntil(() => Anim.ContainsKey("IdleBreaker"), 4f));
            Assert.Equal(State.Idle, Freddy.CurrentState);
            Until(State.Roam, 4.5f);
        }

        [Fact]
        public void SpawnIdlePauseHoldsHimIdle()
        {
            SemiFunc.spawnIdlePause = true;
            Idle();
            // Eight seconds is longer than the roughly 8.5 s Idle-to-Roam path above would need
            // minus its slack, so he would normally have roamed; the pause keeps him in Idle.
            Stepped(8f);
            Assert.Equal(State.Idle, Freddy.CurrentState);
        }
    }

    public class RoamTests : FreddyScene
    {
        [Fact]
        public void RoamWalksToALevelPointThenIdles()
        {
            Idle();
            Until(State.Roam, 8f);
            FreddyHost.Step();
            FreddyHost.Step();
            var destination = Agent.Destination.Value;
            // Freddy starts at the origin, so the destination's distance from it has to fall
            // inside this 7 to 28 m window.
            Assert.InRange(Vector3.Distance(Vector3.zero, destination), 7f, 28f);
            Assert.True(Freddy.playerCollider.enabled);

            Until(State.Idle, 30f);
            // He turns idle on arrival; the 0.01 m bound relies on the agent's last step landing
            // exactly on the destination.
            Assert.True(Vector3.Distance(Freddy.transform.position, destination) < 0.01f);
        }

        [Fact]
        public void ForcedToLeaveHeIdlesThenLeavesAndWithNoTargetRoams()
        {
            Idle();
            Until(State.Roam, 8f);
            Freddy.Enemy.forceLeave = true;
            var states = new List<State>();
            // One state is read per frame. The forced leave goes through Idle to Leave, and since
            // no player is targeted, Leave gives way to Roam on the very next frame.
            for (int i = 0; i < 3; i++)
            {
                FreddyHost.Step();
                states.Add(Freddy.CurrentState);
            }
            Assert.Equal(new[] { State.Idle, State.Leave, State.Roam }, states);
        }
    }

    public class InvestigateTests : FreddyScene
    {
        [Fact]
        public void InvestigateWalksToTheNoiseThenIdles()
        {
            Idle();
            var noise = new Vector3(-8f, 0f, 0f);
            Freddy.Enemy.StateInvestigate.onInvestigateTriggeredPosition = noise;
            Freddy.OnInvestigate();
            Assert.Equal(State.Investigate, Freddy.CurrentState);

            Until(State.Idle, 5f);
            // He stops between 1.9 and 2 m short of the noise rather than on it.
            Assert.InRange(Vector3.Distance(Freddy.transform.position, noise), 1.9f, 2f);
        }
    }

    public class StalkTests : FreddyScene
    {
        [Fact]
        public void StalkKeepsBehindThePlayerThenHaywires()
        {
            Idle();
            SeePlayer();
            // A sighting makes the seen player his target straight away, before any frame is
            // stepped.
            Assert.Same(Player, Freddy.Target);
            Stepped(1.2f);
            Assert.Equal(State.Stalk, Freddy.CurrentState);
            Assert.False(Freddy.playerCollider.enabled);
            Assert.False(Freddy.grabbable.enabled);
            Assert.True(RevealPlane.localPosition.z > 0.8f);
            // After 1.2 s of stalking he stands exactly 2.5 m behind the player along the player's
            // forward direction, hidden, with his player collider and grab off.
            Assert.Equal(Player.transform.position - Player.transform.forward * 2.5f, Freddy.transform.position);

            Until(State.Haywire, 4f);
        }

        [Fact]
        public void StalkFallsBackToRoamWhenThePlayerIsOutOfSight()
        {
            // Single asserts the player has exactly one collider; disabling it is what leaves him
            // out of sight for the stalk.
            Player.GetComponentsInChildren<Collider>(true).Single().enabled = false;
            Idle();
            SeePlayer();
            Until(State.Roam, 10f);
            Assert.True(Freddy.grabbable.enabled);
            Assert.False((bool)Anim["Haywire"]);
            Assert.Equal(Color.black, EyeMaterial.GetColor("_EmissionColor"));
        }
    }

    public class HaywireTests : FreddyScene
    {
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void HaywireUncloaksGlowsAndFlashesOnlyWithTheSetting(bool flashing)
        {
            FreddyEnemy.FreddyEnemy.useFlashingScreen.Value = flashing;
            Haywire();
            FreddyHost.Step();
            FreddyHost.Step();
            Assert.True(Freddy.playerCollider.enabled);
            Assert.True((bool)Anim["Haywire"]);
            Assert.Equal(Color.black, EyeMaterial.GetColor("_AlbedoColor"));
            // Which eye colour shows depends on where the player faces. The test reads it and then
            // requires the other effects to match: the do-not-look effect is recorded only when he
            // is not staring.
            bool stare = EyeMaterial.GetColor("_EmissionColor") == FreddyHost.StareColor;
            Assert.Equal(stare ? FreddyHost.StareColor : FreddyHost.LookAwayColor, EyeMaterial.GetColor("_EmissionColor"));
            Assert.Equal(!stare, EffectLog.Last.ContainsKey("SemiFunc.DoNotLookEffect"));
            Assert.Contains("CameraAim.AimTargetSet", EffectLog.Last.Keys);
            Assert.Contains("SemiFunc.CameraShake", EffectLog.Last.Keys);
            Assert.Contains("SemiFunc.PlayerEyesOverride", EffectLog.Last.Keys);

            // The hallucination animator gets its Go parameter only with flashing on, and then
            // LookAt mirrors the stare and the canvas renders to the main camera.
            Assert.Equal(flashing, Hallucination.ContainsKey("Go"));
            if (flashing)
            {
                Assert.Equal(stare, Hallucination["LookAt"]);
                Assert.Same(SemiFunc.MainCamera(), Freddy.hallucinationCanvas.worldCamera);
            }
        }

        // Staring on screen or looking away off screen: stalk again, and leave after 2 to 3 haywires in a row; else attack.
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void HaywireEndsByStareAndScreen(bool onScreen)
        {
            Idle();
            var staresMet = new HashSet<bool>();
            int inARow = 0;
            // Runs haywire after haywire, re-sighting whenever he roams, until both stare values
            // have turned up or 60 rounds pass.
            for (int i = 0; i < 60 && staresMet.Count < 2; i++)
            {
                Until(State.Haywire, 20f, SeePlayerWhenRoaming);
                inARow++;
                bool stare = false;
                FreddyHost.StepUntil(() => Freddy.CurrentState != State.Haywire, 5f, () =>
                {
                    if (Freddy.CurrentState != State.Haywire) return;
                    Vector3 toFreddy = Freddy.transform.position - Player.transform.position;
                    // On every haywire frame the player is turned to face Freddy when onScreen is
                    // true, and away from him otherwise; the eye colour then tells whether he is
                    // staring.
                    Player.transform.rotation = Quaternion.LookRotation(onScreen ? toFreddy : -toFreddy);
                    stare = EyeMaterial.GetColor("_EmissionColor") == FreddyHost.StareColor;
                });
                State next = Freddy.CurrentState;
                // A stare that does not match the screen case means attack. For example, with
                // onScreen true and eyes staring, a first haywire in a row must be followed by
                // Stalk. The second may be followed by Stalk or Leave, and the third or later only
                // by Leave.
                if (stare != onScreen) Assert.Equal(State.Attack, next);
                else if (inARow == 1) Assert.Equal(State.Stalk, next);
                else if (inARow >= 3) Assert.Equal(State.Leave, next);
                else Assert.Contains(next, new[] { State.Stalk, State.Leave });
                // Only a return to Stalk keeps the run going; any other outcome starts the count
                // again.
                if (next != State.Stalk) inARow = 0;
                staresMet.Add(stare);
            }
            Assert.Equal(2, staresMet.Count);
        }
    }

    public class AttackAndLeaveTests : FreddyScene
    {
        [Fact]
        public void AttackHurtsTheTargetLightsTheMouthThenLeaves()
        {
            Attack();
            FreddyHost.Step();
            // The attack takes 50 off the player's starting health of 100, once.
            Assert.Equal(50, Player.playerHealth.health);
            Assert.True(Freddy.hurtCollider.activeSelf);
            // The hurt collider is placed at the player's position and is switched off again
            // within 0.3 s.
            Assert.Equal(Player.transform.position, Freddy.hurtCollider.transform.position);
            Assert.True(Part("Mouth Light").activeSelf);
            Assert.True((bool)Anim["Attack"]);
            Assert.Contains("CameraGlitch.PlayShort", EffectLog.Last.Keys);
            Assert.Contains("CameraZoom.OverrideZoomSet", EffectLog.Last.Keys);

            Stepped(0.3f);
            Assert.False(Freddy.hurtCollider.activeSelf);
            // Leave must follow within 2 s of that, and by then the mouth light is off.
            Until(State.Leave, 2f);
            Assert.False(Part("Mouth Light").activeSelf);
        }

        // Leave goes 10 to 25 m from the player, else to the furthest point at least 5 m away.
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void LeaveWalksAwayCloakedThenRoams(bool noPointInRange)
        {
            Attack();
            var points = LevelGenerator.Instance.LevelPoints;
            for (int i = 0; noPointInRange && i < points.Count; i++)
            {
                // With no point in range, point 0 sits 3 m from the player, too close for the 5 m
                // floor. Every later point sits at 40 − i m: 39 m for point 1, 38 m for point 2,
                // and beyond 25 m up to index 14. So none falls in the 10 to 25 m band, and point
                // 1 is the furthest.
                points[i].transform.position = Player.transform.position + new Vector3(i == 0 ? 3f : 40f - i, 0f, 0f);
            }
            Until(State.Leave, 2.1f);
            FreddyHost.Step();
            Assert.False(Freddy.playerCollider.enabled);
            Assert.Equal(Color.black, EyeMaterial.GetColor("_EmissionColor"));
            Assert.False((bool)Anim["Haywire"]);
            var destination = Agent.Destination.Value;
            // The fallback should head for point 1 at 39 m; the 3 m tolerance allows for where
            // exactly he is sent.
            if (noPointInRange) Assert.True(Vector3.Distance(destination, points[1].transform.position) <= 3f);
            else Assert.InRange(Vector3.Distance(destination, Player.transform.position), 7f, 28f);
            Stepped(1f);
            // A reveal plane past 0.5 after 1 s shows he is cloaking while he walks away.
            Assert.True(RevealPlane.localPosition.z > 0.5f);

            Until(State.Roam, 9f);
            Assert.True(Freddy.grabbable.enabled);
        }
    }

    public class StunHurtDeathTests : FreddyScene
    {
        [Fact]
        public void StunStopsHimUncloakedAndGrabbableThenHeRoams()
        {
            Idle();
            SeePlayer();
            Stepped(1.2f);
            Freddy.Enemy.stunned = true;
            FreddyHost.Step();
            FreddyHost.Step();
            Assert.Equal(State.Stun, Freddy.CurrentState);
            // A stun clears the agent's path; he is grabbable but still does not block players.
            Assert.Null(Agent.Destination);
            Assert.True(Freddy.grabbable.enabled);
            Assert.False(Freddy.playerCollider.enabled);
            Stepped(3f);
            // Within 3 s of the stun the reveal plane is back at −1, the same value it has once
            // the spawn fade is done.
            Assert.Equal(-1f, RevealPlane.localPosition.z);

            Freddy.Enemy.stunned = false;
            FreddyHost.Step();
            // Clearing the stun sends him roaming on the next frame, not back to stalking.
            Assert.Equal(State.Roam, Freddy.CurrentState);
        }

        [Fact]
        public void HurtWhileLeavingSendsHimRoaming()
        {
            Attack();
            Freddy.OnHurt();
            // A hurt during Attack leaves the attack running, while a hurt during Leave switches
            // him to Roam at once.
            Assert.Equal(State.Attack, Freddy.CurrentState);
            Until(State.Leave, 2.1f);
            Freddy.OnHurt();
            Assert.Equal(State.Roam, Freddy.CurrentState);
        }

        [Fact]
        public void DespawnWhileIdleCloaksThenLeavesTheLevelAfterTwoSeconds()
        {
            Idle();
            Freddy.Enemy.CurrentState = EnemyState.Despawn;
            FreddyHost.Step();
            Assert.Equal(State.Despawn, Freddy.CurrentState);
            Assert.False(Freddy.playerCollider.enabled);
            Stepped(1.9f);
            Assert.True(Freddy.gameObject.activeSelf);
            Stepped(0.2f);
            // Still present at 1.9 s and gone by 2.1 s: the despawn waits about 2 s before he
            // leaves the level.
            Assert.False(Freddy.gameObject.activeSelf);
        }
    }

    public class LookTests : FreddyScene
    {
        [Fact]
        public void HeFacesWhereHeWalksThenHisTargetWithHisHeadOnTheirEyes()
        {
            Idle();
            Until(State.Roam, 8f);
            Stepped(0.5f);
            var walking = (Agent.Destination.Value - Freddy.transform.position).normalized;
            // While roaming, his forward direction must lie within 1° of the direction to the
            // destination.
            Assert.True(Vector3.Angle(walking, Freddy.transform.forward) < 1f);

            SeePlayer();
            Stepped(1.2f);
            Assert.True(Vector3.Angle(Player.transform.position - Freddy.transform.position, Freddy.transform.forward) < 1f);
            var toEyes = Player.PlayerVisionTarget.VisionTransform.position - Freddy.headLookAtSource.position;
            // Once he targets the player, his body faces the player's position and his head aims
            // at the player's vision point, each within 1°.
            Assert.True(Vector3.Angle(toEyes, Freddy.headLookAtSource.forward) < 1f);
        }
    }

    public class CloakAndWearTests : FreddyScene
    {
        [Fact]
        public void CloakMovesTheRevealPlaneAndFeedsEveryInstancedMaterial()
        {
            LevelGenerator.Instance.Generated = false;
            var cloak = Freddy.GetComponent<CloakTest>();
            var materials = cloak.meshParent.GetComponentsInChildren<Renderer>(true).Select(r => r.sharedMaterial).ToList();
            // Both renderers share one material instance, which Unity names with the " (Instance)"
            // suffix.
            Assert.Same(materials[0], materials[1]);
            Assert.Equal("Freddy Body (Instance)", materials[0].name);

            cloak.TriggerCloak(true);
            Stepped(0.5f);
            // Half a second into the cloak the plane is partway through; 3.5 s in it has reached
            // 1. ForceCloak(false) then puts it at −1 within a single frame.
            Assert.InRange(RevealPlane.localPosition.z, -0.9f, 0.9f);
            Stepped(3f);
            Assert.Equal(1f, RevealPlane.localPosition.z);
            cloak.ForceCloak(false);
            FreddyHost.Step();
            Assert.Equal(-1f, RevealPlane.localPosition.z);

            // Every shared material ends up holding the plane's world position and forward
            // direction, so the shader cuts all parts at the same plane.
            Assert.All(materials, m => Assert.Equal(RevealPlane.position, m.GetVector("_PlanePosition")));
            Assert.All(materials, m => Assert.Equal(RevealPlane.forward, m.GetVector("_PlaneNormal")));
        }

        [Fact]
        public void WearFollowsLostHealth()
        {
            // With current health 50 against a full 100, the body and eye materials both get a
            // wear balance of −0.45, checked to 4 decimals. The torn suit shows while the exposed
            // endoskeleton stays hidden.
            Freddy.Enemy.Health.healthCurrent = 50;
            Freddy.GetComponent<WearAndTear>().OnHurt();
            Assert.Equal(-0.45f, Part("Body").GetComponent<Renderer>().sharedMaterial.GetFloat("_WearBalance"), 4);
            Assert.Equal(-0.45f, EyeMaterial.GetFloat("_WearBalance"), 4);
            Assert.True(Part("Torn Suit").activeSelf);
            Assert.False(Part("Exposed Endoskeleton").activeSelf);
        }
    }

    public class AnimationAndSoundTests : FreddyScene
    {
        [Fact]
        public void AnimatorFollowsHimAndSoundsPlayOnHurtAndDeath()
        {
            Idle();
            Assert.True((bool)Anim["Spawn"]);
            Until(State.Roam, 8f);
            Stepped(0.5f);
            // The Speed parameter follows the agent's walking speed, 3 m/s by default.
            Assert.Equal(3f, (float)Anim["Speed"], 3);

            Freddy.OnHurt();
            // Each sound plays exactly once, at his position; death also records both camera
            // shakes and deactivates him.
            Assert.Equal(Freddy.transform.position, Freddy.animator.hurtSound.played.Single());
            Freddy.OnDeath();
            Assert.Equal(Freddy.transform.position, Freddy.animator.deathSound.played.Single());
            Assert.Contains("CameraShake.ShakeDistance", EffectLog.Last.Keys);
            Assert.Contains("CameraImpact.ShakeDistance", EffectLog.Last.Keys);
            Assert.False(Freddy.gameObject.activeSelf);
        }
    }

    public class MultiplayerTests : FreddyScene
    {
        [Fact]
        public void MasterClientRunsTheJobsThroughRpcs()
        {
            GameManager.multiplayer = true;
            PhotonNetwork.IsMasterClient = true;
            // As master client the jobs run through RPCs. Here PhotonView.RPC invokes the [PunRPC]
            // methods for RpcTarget.All on this one client, so damage, animation and hallucination
            // still show.
            Attack();
            FreddyHost.Step();
            Assert.Equal(50, Player.playerHealth.health);
            Assert.True((bool)Anim["Attack"]);
            Assert.True(Hallucination.ContainsKey("Go"));
            Until(State.Leave, 2.1f);
        }

        [Fact]
        public void ClientThatIsNotTheMasterRunsNoAI()
        {
            GameManager.multiplayer = true;
            // Multiplayer with the master-client flag left false by the constructor: after 8 s he
            // is still in Spawn, has no Spawn parameter and has not moved from the origin.
            FreddyHost.Spawn(Freddy);
            Stepped(8f);
            Assert.Equal(State.Spawn, Freddy.CurrentState);
            Assert.False(Anim.ContainsKey("Spawn"));
            Assert.Equal(Vector3.zero, Freddy.transform.position);
        }
    }
}
