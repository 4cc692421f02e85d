/*
 * Builds a single-player test scene from the stubbed engine and game types and runs it a frame at
 * a time. LoadPlugin attaches the plugin to a new GameObject so its Awake runs. BuildLevel,
 * BuildPlayer and BuildFreddy create GameObjects whose components are wired by hand: the level
 * becomes LevelGenerator.Instance and the player joins GameDirector's player list. Freddy is
 * assembled inactive and activated last, so the Awake of each component on his root object sees
 * its fields already set. Step advances the shared scene by 1/60 s and adds the same amount to
 * Now, and Spawn and StepUntil are built on Step.
 */
using System;
using System.Reflection;
using BepInEx.Bootstrap;
using FreddyEnemy.AI;
using FreddyEnemy.Utils;
using Photon.Pun;
using UnityEngine;

namespace Example
{
    // The host's part, done as R.E.P.O. and BepInEx would: load the plugin, build the level, a player and Freddy, step frames.
    public static class FreddyHost
    {
        /// <summary>
        /// Step feeds this to Scene.Step as Time.deltaTime, so 60 calls to Step add about one
        /// second to Now. It is only about one second because a float sum of sixtieths drifts
        /// slightly.
        /// </summary>
        public const float FrameTime = 1f / 60f;
        /// <summary>
        /// These components go above 1 (red 4 here, blue 4 below), so the colours are HDR values.
        /// Reflection writes them into Freddy's private stareColor and lookAwayColor fields.
        /// </summary>
        public static readonly Color StareColor = new Color(4f, 0f, 0f);
        public static readonly Color LookAwayColor = new Color(0f, 0f, 4f);
        /// <summary>
        /// Simulated seconds, advanced only by Step, and only after each frame has run.
        /// </summary>
        public static float Now { get; private set; }

        public static FreddyEnemy.FreddyEnemy LoadPlugin() => Chainloader.LoadPlugin<FreddyEnemy.FreddyEnemy>();

        // A floor whose top is at height 0, and the level points.
        public static LevelGenerator BuildLevel()
        {
            // The new GameObject is active, so AddComponent runs LevelGenerator.Awake at once and
            // this level becomes LevelGenerator.Instance for SemiFunc's level point lookups.
            var level = new GameObject("Level").AddComponent<LevelGenerator>();
            // A stub collider is a box centred on its transform. A box 1 unit thick centred at y
            // -0.5 therefore spans y -1 to 0, which puts its top at the height 0 that
            // NavMesh.SamplePosition snaps to.
            Child(level.transform, "Floor", new Vector3(0f, -0.5f, 0f)).AddComponent<Collider>().size = new Vector3(200f, 1f, 200f);
            // Measured from Freddy's start at the origin, these points lie 0, 15, about 21.2, 18.7
            // and 14.4 units away. SemiFunc's distance-filtered point lookups compare exactly
            // these distances.
            foreach (var p in new[] { new Vector3(0f, 0f, 0f), new Vector3(15f, 0f, 0f), new Vector3(15f, 0f, 15f), new Vector3(-5f, 0f, 18f), new Vector3(-12f, 0f, -8f) })
            {
                level.LevelPoints.Add(Child(level.transform, "Level Point", p).AddComponent<LevelPoint>());
            }
            level.Generated = true;
            return level;
        }

        public static PlayerAvatar BuildPlayer(Vector3 position)
        {
            var go = new GameObject("Player");
            go.transform.position = position;
            var player = go.AddComponent<PlayerAvatar>();
            player.isLocal = true;
            player.photonView = go.AddComponent<PhotonView>();
            // ViewID 1 here and 100 on Freddy keep the two PhotonViews distinct.
            player.photonView.ViewID = 1;
            player.playerHealth = go.AddComponent<PlayerHealth>();
            player.PlayerVisionTarget = go.AddComponent<PlayerVisionTarget>();
            // The vision point is a child 1.5 units above the player's position, so it moves with
            // the player.
            player.PlayerVisionTarget.VisionTransform = Child(go.transform, "Vision", new Vector3(0f, 1.5f, 0f)).transform;
            // The box is 2 tall and centred 1 up, so it spans heights 0 to 2 and stands on the
            // floor. The Player tag lets a raycast hit on this child be recognised with
            // CompareTag.
            var body = Child(go.transform, "Collider", new Vector3(0f, 1f, 0f));
            body.tag = "Player";
            body.AddComponent<Collider>().size = new Vector3(0.8f, 2f, 0.8f);
            // Only players in this list are returned by SemiFunc.PlayerGetList.
            GameDirector.instance.PlayerList.Add(player);
            return player;
        }

        // Freddy as his prefab would be: built inactive, his serialized fields set, then activated.
        public static EnemyFreddy BuildFreddy(Vector3 position)
        {
            var go = new GameObject("Enemy - Freddy Fazbear");
            // On an inactive GameObject, AddComponent only queues the component. SetActive(true)
            // at the end then sends Awake to the queued components in the order they were added.
            // Child objects are active themselves, so their components wake as soon as they are
            // added.
            go.SetActive(false);
            go.transform.position = position;
            Transform t = go.transform;

            var enemy = go.AddComponent<Enemy>();
            var photonView = go.AddComponent<PhotonView>();
            photonView.ViewID = 100;
            enemy.NavMeshAgent = go.AddComponent<EnemyNavMeshAgent>();
            enemy.Rigidbody = go.AddComponent<EnemyRigidbody>();
            enemy.CenterTransform = Child(t, "Center", new Vector3(0f, 1.1f, 0f)).transform;
            enemy.Vision = go.AddComponent<EnemyVision>();
            enemy.Vision.VisionTransform = Child(t, "Vision", new Vector3(0f, 1.9f, 0.2f)).transform;
            enemy.OnScreen = go.AddComponent<EnemyOnScreen>();
            enemy.StateInvestigate = go.AddComponent<EnemyStateInvestigate>();
            enemy.EnemyParent = go.AddComponent<EnemyParent>();
            enemy.Health = go.AddComponent<EnemyHealth>();

            // The mesh: body and hat share one material.
            var mesh = Child(t, "Mesh", Vector3.zero);
            var bodyMaterial = new Material("Freddy Body");
            var eyeMaterial = new Material("Freddy Eyes");
            // Only the eye material gets an _AlbedoColor (white) up front. Reading
            // Renderer.material later gives that renderer its own copy, so body and hat stop
            // sharing once either one's material is read.
            eyeMaterial.SetColor("_AlbedoColor", new Color(1f, 1f, 1f));
            Child(mesh.transform, "Body", Vector3.zero).AddComponent<Renderer>().sharedMaterial = bodyMaterial;
            Child(mesh.transform, "Hat", new Vector3(0f, 2.2f, 0f)).AddComponent<Renderer>().sharedMaterial = bodyMaterial;
            var eyes = Child(mesh.transform, "Eyes", new Vector3(0f, 1.9f, 0.2f));
            eyes.AddComponent<Renderer>().sharedMaterial = eyeMaterial;

            var cloak = go.AddComponent<CloakTest>();
            cloak.revealPlane = Child(t, "Reveal Plane", Vector3.zero).transform;
            cloak.meshParent = mesh.transform;

            var wear = go.AddComponent<WearAndTear>();
            wear.controller = enemy;
            wear.meshParent = mesh.transform;
            // Each wear object starts hidden and is paired by index with the threshold at the same
            // position in wearObjectsHealthBelow: Torn Suit with 0.6, Exposed Endoskeleton with
            // 0.3. The two lists must keep the same length and order.
            foreach (var (name, below) in new[] { ("Torn Suit", 0.6f), ("Exposed Endoskeleton", 0.3f) })
            {
                var wearObject = Child(mesh.transform, name, Vector3.zero);
                wearObject.SetActive(false);
                wear.wearObjects.Add(wearObject);
                wear.wearObjectsHealthBelow.Add(below);
            }

            var anim = go.AddComponent<EnemyFreddyAnim>();
            // The Animator sits on the Mesh child, not on the root that holds the scripts.
            anim.animator = mesh.AddComponent<Animator>();
            anim.hurtSound = new Sound();
            anim.deathSound = new Sound();

            // EnemyFreddy is added last, so its Awake runs after all the other root components.
            // Its cross-links with the anim component are set before activation.
            var freddy = go.AddComponent<EnemyFreddy>();
            anim.controller = freddy;
            freddy.animator = anim;
            freddy.grabbable = go.AddComponent<PhysGrabObject>();
            freddy.rotationSpring = new SpringQuaternion();
            freddy.headLookAtSpring = new SpringQuaternion();
            freddy.headLookAtTarget = Child(t, "Head Look At Target", new Vector3(0f, 1.8f, 0f)).transform;
            freddy.headLookAtSource = Child(t, "Head", new Vector3(0f, 1.8f, 0f)).transform;
            freddy.hurtCollider = Child(t, "Hurt Collider", Vector3.zero);
            freddy.hurtCollider.SetActive(false);
            var hallucination = Child(t, "Hallucination", Vector3.zero);
            freddy.hallucinationCanvas = hallucination.AddComponent<Canvas>();
            freddy.hallucinationAnimator = hallucination.AddComponent<Animator>();
            // The box is 2.2 tall and centred 1.1 up, so it spans heights 0 to 2.2.
            var playerCollider = Child(t, "Player Collider", new Vector3(0f, 1.1f, 0f)).AddComponent<Collider>();
            playerCollider.size = new Vector3(1f, 2.2f, 1f);
            freddy.playerCollider = playerCollider;
            var mouthLight = Child(t, "Mouth Light", new Vector3(0f, 1.6f, 0.3f));
            mouthLight.SetActive(false);

            // The private serialized fields, as Unity's deserializer sets them.
            Serialize(freddy, "_cloakTest", cloak);
            Serialize(freddy, "_eyeMesh", eyes.transform);
            Serialize(freddy, "stareColor", StareColor);
            Serialize(freddy, "lookAwayColor", LookAwayColor);
            Serialize(freddy, "mouthLight", mouthLight);

            go.SetActive(true);
            return freddy;
        }

        // The game spawns Freddy after his first frame in the level.
        public static void Spawn(EnemyFreddy freddy)
        {
            // One frame runs first, so every component has had an Update and a LateUpdate, and Now
            // reads 1/60 s when OnSpawn is called.
            Step();
            freddy.OnSpawn();
        }

        public static void Step()
        {
            // The whole frame runs before Now moves, so code inside it still sees the previous
            // time.
            Scene.Step(FrameTime);
            Now += FrameTime;
        }

        // Steps frames until done() holds, at most maxSeconds; onFrame runs after each frame.
        public static bool StepUntil(Func<bool> done, float maxSeconds, Action onFrame = null)
        {
            // done is checked before each frame and once more after the loop. If it already holds,
            // the method returns true without stepping. With maxSeconds 20 about 1200 frames run
            // before false comes back, and the float sum in t can shift that by one.
            for (float t = 0f; t < maxSeconds; t += FrameTime)
            {
                if (done()) return true;
                Step();
                // Runs after the frame, so it sees the state that frame produced.
                onFrame?.Invoke();
            }
            return done();
        }

        private static GameObject Child(Transform parent, string name, Vector3 localPosition)
        {
            var go = new GameObject(name);
            // The stub Transform keeps localPosition as given when parented. Setting it afterwards
            // places the child at that offset from the parent's position, turned by the parent's
            // rotation.
            go.transform.parent = parent;
            go.transform.localPosition = localPosition;
            return go;
        }

        /// <summary>
        /// BindingFlags Instance with NonPublic finds private fields declared on the target's own
        /// type. For a name that is not found, GetField returns null and the SetValue call then
        /// throws NullReferenceException.
        /// </summary>
        private static void Serialize(object target, string field, object value) =>
            target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);
    }
}
