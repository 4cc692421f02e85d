/*
 * Drives a stalking enemy with a timer-based state machine that runs only on the master client or
 * in single player, and copies its target, state and visual changes to every client through Photon
 * RPCs. Each frame, Update first lets stun or despawn take over, then calls the handler for the
 * current state. Every handler does its one-time setup on the frame after UpdateState sets
 * _stateImpulse, then counts _stateTimer down to pick the next state. The main loop is Spawn,
 * Idle, Roam; seeing a player leads to Stalk, Haywire (a stare-or-look-away test), then Attack or
 * another Stalk, and Leave ends the encounter. Effects that every client must see are sent as an
 * RPC in multiplayer or called directly in single player, and LateUpdate turns the head toward a
 * nearby target.
 */
using MonoMod.Utils;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Animations;
using Photon.Pun;
using UnityEngine.Rendering;
using System;
using System.Linq;
using FreddyEnemy.Utils;
using BepInEx.Bootstrap;
using static UnityEngine.Object;
using HarmonyLib;

namespace FreddyEnemy.AI
{
    public class EnemyFreddy : MonoBehaviour
    {
        // Core components
        private Enemy _enemy;
        private PhotonView _photonView;
        /// <summary>
        /// Player being hunted. It is set on every client through RPC_UpdateTarget, so client-side
        /// RPCs such as FreddyZoomRPC and HallucinationRPC can check isLocal against it.
        /// </summary>
        private PlayerAvatar _target;

        // State management
        private bool _stateImpulse;
        private bool _deathImpulse;
        [Header("State")]
        [SerializeField] private State _state;
        /// <summary>
        /// Reset to 0 by each state change. Each handler then sets its own duration when its
        /// impulse fires.
        /// </summary>
        [SerializeField] private float _stateTimer;
        /// <summary>
        /// One-second lead-in used by Stalk and Haywire before their main behaviour starts.
        /// </summary>
        private float _stateInitTimer;
        /// <summary>
        /// Second countdown. Leave runs it down while the body is moving, and Stalk runs it down
        /// while the sight check fails.
        /// </summary>
        private float _stateFallbackTimer;
        /// <summary>
        /// Full Haywire duration, kept so the LookAtThenAway swap can fire at half of it.
        /// </summary>
        private float _stateLength;

        // Navigation
        private Vector3 _agentDestination;

        // Animation
        [HideInInspector] public bool idleBreakerTrigger;
        public EnemyFreddyAnim animator;

        // Physics/Grabbing
        public PhysGrabObject grabbable;

        // Rotation
        [Header("Rotation")]
        public SpringQuaternion rotationSpring;
        /// <summary>
        /// Kept between frames. When RotationLogic has no target to face and no movement to follow,
        /// the last yaw is held.
        /// </summary>
        private Quaternion rotationTarget;

        // Head looking
        [Space]
        public SpringQuaternion headLookAtSpring;
        public Transform headLookAtTarget;
        public Transform headLookAtSource;
        /// <summary>
        /// 0 means the head fully tracks the player and 1 means it is back at rest. It rises by
        /// deltaTime, so the blend back takes about one second.
        /// </summary>
        private float headLookAtLerp = 1f;

        // Cloak and Eye material
        [Header("Cloak and Haywire")]
        [SerializeField] private CloakTest _cloakTest;
        [SerializeField] private Transform _eyeMesh;
        /// <summary>
        /// Per-renderer material instance from Renderer.material, so colour changes affect only
        /// this enemy's eye.
        /// </summary>
        private Material _eyeMaterial;

        // Eye colors
        [SerializeField] [ColorUsage(true, true)] private Color stareColor;
        /// <summary>
        /// Emission colours: stareColor for EyeEmissionRPC state 2 and lookAwayColor for state 1.
        /// </summary>
        [SerializeField] [ColorUsage(true, true)] private Color lookAwayColor;
        [SerializeField] private GameObject mouthLight;
        /// <summary>
        /// Albedo captured in Awake so that EyeAlbedoRPC(false) can restore it after the eye has
        /// been turned black.
        /// </summary>
        private Color originalEyeAlbedoColor;

        // Haywire behavior
        private HaywireType _haywireType;
        /// <summary>
        /// True when the player is expected to keep looking at the enemy. It flips to false halfway
        /// through a LookAtThenAway haywire.
        /// </summary>
        private bool _haywireStare;
        /// <summary>
        /// Refreshed every ticking frame of Haywire. The value from the last frame decides the
        /// outcome once the timer runs out.
        /// </summary>
        private bool onScreen;
        /// <summary>
        /// Number of Haywire entries since the last reset, which happens in Leave setup or on the
        /// Stalk fallback. It decides when Leave replaces another Stalk.
        /// </summary>
        private int currHaywireCount = 0;

        // Special states
        public bool attackImpulse;
        /// <summary>
        /// Ensures the halfway swap in Haywire happens only once per haywire.
        /// </summary>
        public bool swapImpulse;
        /// <summary>
        /// Guards HandleDespawn so EnemyParent.Despawn is called once after the delay.
        /// </summary>
        public bool _despawnImpulse;

        // Hurt collider
        [Header("Hurt Collider")]
        public GameObject hurtCollider;
        /// <summary>
        /// Time left before HurtColliderLogic hides the hurt collider. It is set to 0.25 s on
        /// activation.
        /// </summary>
        private float hurtColliderTimer;

        // Hallucination
        [Header("Hallucination")]
        public Canvas hallucinationCanvas;
        public Animator hallucinationAnimator;

        // Player interaction
        [Header("Player Collider")]
        public Collider playerCollider;

        // Public getters
        public Enemy Enemy => _enemy;
        public PlayerAvatar Target => _target;
        /// <summary>
        /// Shortcuts into the Enemy component fetched in Awake. They must not be read before Awake
        /// runs.
        /// </summary>
        private EnemyNavMeshAgent _navMeshAgent => _enemy.NavMeshAgent;
        private EnemyRigidbody _rigidbody => _enemy.Rigidbody;
        public State CurrentState => _state;

        /// <summary>
        /// Caches the sibling components and the eye material. _eyeMesh must be assigned and must
        /// have a Renderer.
        /// </summary>
        private void Awake()
        {
            _enemy = GetComponent<Enemy>();
            _photonView = GetComponent<PhotonView>();
            
            // Eye setup
            _eyeMaterial = _eyeMesh.GetComponent<Renderer>().material;
            originalEyeAlbedoColor = _eyeMaterial.GetColor("_AlbedoColor");
        }

        private void Update()
        {
            // Runs on every client before the authority check, so each client hides its own hurt
            // collider on time.
            HurtColliderLogic();

            // Master client only (AI logic)
            if (GameManager.Multiplayer() && !PhotonNetwork.IsMasterClient || !LevelGenerator.Instance.Generated) return;


            // Override states
            if (_enemy.IsStunned())
            {
                // Checked every frame, so stun takes over from any state. UpdateState ignores
                // repeat requests, so the Stun setup runs only once.
                UpdateState(State.Stun);
            }
            else if (_enemy.CurrentState == EnemyState.Despawn && _state == State.Idle)
            {
                // A despawn request is honoured only from Idle. In other states it waits until the
                // enemy returns to Idle.
                UpdateState(State.Despawn);
            }

            // State machine
            switch (_state)
            {
                case State.Spawn:
                    HandleSpawn();
                    break;
                case State.Idle:
                    HandleIdle();
                    break;
                case State.Roam:
                    HandleRoam();
                    break;
                case State.Stalk:
                    HandleStalk();
                    break;
                case State.Haywire:
                    HandleHaywire();
                    break;
                case State.Attack:
                    HandleAttack();
                    break;
                case State.Stun:
                    HandleStun();
                    break;
                case State.Leave:
                    HandleLeave();
                    break;
                case State.Despawn:
                    HandleDespawn();
                    break;
                case State.Investigate:
                    HandleInvestigate();
                    break;
            }

            RotationLogic();

            // Update animation
            if (GameManager.Multiplayer())
            {
                // The master sends the agent speed to all clients every frame, so walk animation
                // stays in step.
                _photonView.RPC("WalkAnimationRPC", RpcTarget.All, _navMeshAgent.AgentVelocity.magnitude);
            }
            else
                WalkAnimationRPC(_navMeshAgent.AgentVelocity.magnitude);

        }

        private void LateUpdate()
        {
            SpringLogic();
        }

        /// <summary>
        /// Runs on every client, since _target is synced there. It does nothing until a target
        /// exists.
        /// </summary>
        private void SpringLogic()
        {
            if (!_target) return;

            float targetDist = Vector3.Distance(_enemy.CenterTransform.position, _target.transform.position);
            
            // Within 5 m during Attack, Stalk or Haywire, the blend is snapped to 0. The head then
            // aims at the player's vision point, with the direction clamped to within 70 degrees
            // of headLookAtTarget's forward.
            if ((_state is State.Attack or State.Stalk or State.Haywire) && targetDist < 5f)
            {
                headLookAtLerp = 0f;
                Vector3 lookDirection = _target.PlayerVisionTarget.VisionTransform.position - headLookAtTarget.position;
                lookDirection = SemiFunc.ClampDirection(lookDirection, headLookAtTarget.forward, 70f);
                headLookAtSource.rotation = SemiFunc.SpringQuaternionGet(headLookAtSpring, Quaternion.LookRotation(lookDirection));
            }
            else
            {
                // Outside that range the head eases back to headLookAtTarget's rotation. At 60 fps
                // the blend rises about 0.017 per frame and reaches 1 after about 60 frames. From
                // then on the rotation is no longer written.
                headLookAtLerp += Time.deltaTime;
                headLookAtLerp = Mathf.Clamp01(headLookAtLerp);

                if (!Mathf.Approximately(1f, headLookAtLerp))
                {
                    Vector3 lookDirection = _target.PlayerVisionTarget.VisionTransform.position - headLookAtTarget.position;
                    lookDirection = SemiFunc.ClampDirection(lookDirection, headLookAtTarget.forward, 70f);
                    headLookAtSource.rotation = SemiFunc.SpringQuaternionGet(
                        headLookAtSpring,
                        Quaternion.Lerp(
                            Quaternion.LookRotation(lookDirection),
                            headLookAtTarget.rotation,
                            headLookAtLerp)
                    );
                }
            }
        }

        // --- State Machine --- //
        private void UpdateState(State state)
        {
            // Only the authority changes state. A request for the current state is ignored, so a
            // handler's timer and impulse are not reset by repeated calls.
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
            if (_state == state) return;

            _state = state;
            _stateImpulse = true;
            _stateTimer = 0f;

            if (GameManager.Multiplayer())
            {
                // The RPC also reaches the master, which repeats the same assignments. Other
                // clients get _state so that state-dependent code such as SpringLogic and
                // RotationLogic can read it.
                _photonView.RPC("RPC_UpdateState", RpcTarget.All, state);
            }
            else
                RPC_UpdateState(state);
        }

        /// <summary>
        /// Turns the body around the vertical axis only. It faces the target in Haywire, Stalk and
        /// Attack, otherwise the movement direction when speed is above 0.1, and otherwise it keeps
        /// the previous target.
        /// </summary>
        private void RotationLogic()
        {
            if (_target && (_state is State.Haywire or State.Stalk || _state == State.Attack))
            {
                rotationTarget = Quaternion.LookRotation(_target.transform.position - transform.position);
                // Pitch and roll are dropped so the body stays upright when the player is above or
                // below it.
                rotationTarget.eulerAngles = new Vector3(0, rotationTarget.eulerAngles.y, 0);
            }
            else if (_navMeshAgent.AgentVelocity.magnitude > 0.1f)
            {
                rotationTarget = Quaternion.LookRotation(_navMeshAgent.AgentVelocity.normalized);
                rotationTarget.eulerAngles = new Vector3(0, rotationTarget.eulerAngles.y, 0);
            }
            transform.rotation = SemiFunc.SpringQuaternionGet(rotationSpring, rotationTarget);
        }

        /// <summary>
        /// Moves away from the target while cloaked, then returns to Roam. Without a target there
        /// is nothing to leave from, so it goes straight to Roam.
        /// </summary>
        private void HandleLeave()
        {
            if (_target == null)
            {
                UpdateState(State.Roam);
                return;
            }

            if (_stateImpulse)
            {
                // The two timers race. _stateTimer (1.5 s) only drops once the body has been still
                // for more than 2 s, and _stateFallbackTimer (8 s) drops while it moves. Leave
                // therefore ends after about 8 s of travel, or about 1.5 s after being stuck for 2
                // s.
                _stateTimer = 1.5f;
                _stateFallbackTimer = 8f;
                currHaywireCount = 0;
                bool pointFound = false;

                // Preferred: Level point between 10-25m
                LevelPoint point = SemiFunc.LevelPointGetPlayerDistance(_target.transform.position, 10f, 25f);

                if (!point)
                {
                    // Get furthest valid point
                    point = SemiFunc.LevelPointGetFurthestFromPlayer(_target.transform.position, 5f);
                }

                // Adds a random offset of up to 3 m, snaps it to the NavMesh within 5 m, and
                // accepts it only if there is Default-layer ground within 5 m below.
                if (point && NavMesh.SamplePosition(
                    point.transform.position + UnityEngine.Random.insideUnitSphere * 3f,
                    out NavMeshHit hit, 5f, NavMesh.AllAreas))
                {
                    if (Physics.Raycast(hit.position, Vector3.down, 5f, LayerMask.GetMask("Default")))
                    {
                        _agentDestination = hit.position;
                        pointFound = true;
                    }
                }

                if (!pointFound)
                {
                    // _stateImpulse stays set, so the whole setup, including the timer values,
                    // runs again next frame until a point is found.
                    return; // Continue searching next frame
                }

                _navMeshAgent.SetDestination(_agentDestination);
                // Resetting the stuck timer stops leftover stillness from the previous state from
                // draining _stateTimer at once.
                _rigidbody.notMovingTimer = 0f;


                // Cloaks the enemy, removes player collision, blacks out the emission, restores
                // albedo and stops the haywire animation.
                if (GameManager.Multiplayer()) { _photonView.RPC("CloakedRPC", RpcTarget.All, true); }
                else
                {
                    CloakedRPC(true);
                }

                if (GameManager.Multiplayer()) { _photonView.RPC("TogglePlayerCollision", RpcTarget.All, false); }
                else
                    TogglePlayerCollision(false);

                _stateImpulse = false;

                if (GameManager.Multiplayer()) { _photonView.RPC("EyeEmissionRPC", RpcTarget.All, 0); }
                else
                {
                    EyeEmissionRPC(0);
                }
                if (GameManager.Multiplayer()) { _photonView.RPC("EyeAlbedoRPC", RpcTarget.All, false); }
                else
                {
                    EyeAlbedoRPC(false);
                }
                if (GameManager.Multiplayer()) { _photonView.RPC("HaywireRPC", RpcTarget.All, false); }
                else
                {
                    HaywireRPC(false);
                }
            }
            else
            {
                // Track movement
                if (_rigidbody.notMovingTimer > 2f)
                {
                    _stateTimer -= Time.deltaTime;
                }
                else _stateFallbackTimer -= Time.deltaTime;

                if (_stateTimer <= 0f || _stateFallbackTimer <= 0f)
                {
                    // Grabbing was turned off in Stalk and is turned back on only when Leave
                    // finishes.
                    if (GameManager.Multiplayer())
                        _photonView.RPC("GrabEnabledRPC", RpcTarget.All, true);
                    else
                        GrabEnabledRPC(true);

                    UpdateState(State.Roam);
                }
            }
        }

        /// <summary>
        /// Freezes navigation while stunned and makes the body visible and grabbable again.
        /// </summary>
        private void HandleStun()
        {
            if (_stateImpulse)
            {
                _enemy.NavMeshAgent.ResetPath();
                // Warping the agent to the rigidbody keeps the agent from pulling the body back to
                // where it was before the stun moved it.
                _enemy.NavMeshAgent.Warp(_enemy.Rigidbody.transform.position);

                if (GameManager.Multiplayer()) { _photonView.RPC("TogglePlayerCollision", RpcTarget.All, false); }
                else
                    TogglePlayerCollision(false);

                if (GameManager.Multiplayer())
                    _photonView.RPC("GrabEnabledRPC", RpcTarget.All, true);
                else
                    GrabEnabledRPC(true);
                if (GameManager.Multiplayer())
                    _photonView.RPC("CloakedRPC", RpcTarget.All, false);
                else
                    CloakedRPC(false);

                _stateImpulse = false;
            }

            // Update forces Stun again on every frame while stunned, so this exit to Roam only
            // happens once the stun is over.
            if (!_enemy.IsStunned())
            {
                UpdateState(State.Roam);
            }
        }

        /// <summary>
        /// Deals the hit on entry, holds still for 2 s, then leaves. The RPCs on entry show the
        /// hurt collider and the camera zoom on every client.
        /// </summary>
        private void HandleAttack()
        {
            if (_stateImpulse)
            {
                attackImpulse = true;
                _enemy.StuckCount = 0;
                if (GameManager.Multiplayer())
                {
                    // The master has already set attackImpulse itself, so only the other clients
                    // need the RPC.
                    _photonView.RPC("AttackImpulseRPC", RpcTarget.Others);
                }
                // Damage is applied only by the authority and is credited to this enemy's index.
                _target.playerHealth.HurtOther(50, _target.transform.position, false, SemiFunc.EnemyGetIndex(_enemy));

                if (SemiFunc.IsMultiplayer())
                    _photonView.RPC("ActivateHurtColliderRPC", RpcTarget.All, _target.transform.position);
                else
                    ActivateHurtColliderRPC(_target.transform.position);

                if (SemiFunc.IsMultiplayer())
                    _photonView.RPC("FreddyZoomRPC", RpcTarget.All);
                else
                    FreddyZoomRPC();

                _enemy.NavMeshAgent.ResetPath();
                _enemy.NavMeshAgent.Warp(_enemy.Rigidbody.transform.position);
                _stateTimer = 2f;

                _stateImpulse = false;
            }
            else
            {
                // Stop is called each frame so the agent stays still for the full 2 s.
                _enemy.NavMeshAgent.Stop(0.2f);
                _stateTimer -= Time.deltaTime;
                if (_stateTimer <= 0f)
                {
                    if (SemiFunc.IsMultiplayer())
                        _photonView.RPC("DisableMouthLightRPC", RpcTarget.All);
                    else
                        DisableMouthLightRPC();
                    // The mouth light turned on by FreddyZoomRPC is switched off before leaving.
                    UpdateState(State.Leave);
                }
            }
        }

        /// <summary>
        /// Runs a timed gaze test on the target. The type rolled on entry decides whether the
        /// player should keep looking at the enemy or look away. The result then leads to Attack,
        /// another Stalk, or Leave.
        /// </summary>
        private void HandleHaywire()
        {
            if (_stateImpulse)
            {
                _stateImpulse = false;
                swapImpulse = false;
                currHaywireCount++;

                if (GameManager.Multiplayer()) { _photonView.RPC("CloakedRPC", RpcTarget.All, false); }
                else
                {
                    CloakedRPC(false);
                }
                if (GameManager.Multiplayer()) { _photonView.RPC("TogglePlayerCollision", RpcTarget.All, true); }
                else
                {
                    TogglePlayerCollision(true);
                }
                _stateInitTimer = 1f;
                // Duration is the 1 s lead-in plus 1.5–3 s. For example, 1 + 2.2 gives 3.2 s, and
                // a LookAtThenAway swap happens when 1.6 s remain.
                _stateTimer = UnityEngine.Random.Range(1.5f, 3f) + _stateInitTimer;
                _stateLength = _stateTimer;

                _navMeshAgent.Warp(_rigidbody.transform.position);
                _navMeshAgent.ResetPath();

                // Decide behavior
                _haywireType = (HaywireType)UnityEngine.Random.Range(0, 3);
                _haywireStare = _haywireType != HaywireType.LookAway;


                if (GameManager.Multiplayer()) { _photonView.RPC("HaywireRPC", RpcTarget.All, true); }
                else { HaywireRPC(true); }

                if (GameManager.Multiplayer()) { _photonView.RPC("HallucinationRPC", RpcTarget.All, _haywireStare); }
                else
                { HallucinationRPC(_haywireStare); }
            }

            // During the lead-in, the target's camera is pulled toward the enemy's eyes every
            // frame.
            if (_stateInitTimer > 0f)
            {
                _stateInitTimer -= Time.deltaTime;
                if (GameManager.Multiplayer()) { _photonView.RPC("AttackLookatRPC", RpcTarget.All); }
                else { AttackLookatRPC(); }
            }

            if (_stateTimer > 0f)
            {
                _stateTimer -= Time.deltaTime;

                // Swap to look away halfway
                if (_haywireType == HaywireType.LookAtThenAway && _stateTimer <= _stateLength / 2f && !swapImpulse)
                {
                    _haywireStare = false;
                    swapImpulse = true;

                    if (GameManager.Multiplayer()) { _photonView.RPC("HallucinationRPC", RpcTarget.All, _haywireStare); }
                    else
                    { HallucinationRPC(_haywireStare); }

                }

                // Visual updates
                if (GameManager.Multiplayer()) { _photonView.RPC("EyeEmissionRPC", RpcTarget.All, _haywireStare ? 2 : 1); }
                else { EyeEmissionRPC(_haywireStare ? 2 : 1); }

                if (GameManager.Multiplayer()) { _photonView.RPC("EyeAlbedoRPC", RpcTarget.All, true); }
                else{ EyeAlbedoRPC(true); }

                onScreen = _enemy.OnScreen.GetOnScreen(_target);

                if (GameManager.Multiplayer()) { _photonView.RPC("HaywireFXRPC", RpcTarget.All, _haywireStare); }
                else
                { HaywireFXRPC(_haywireStare); }
            }
            else
            {
                // Pass means being on screen while stare is expected, or off screen while
                // look-away is expected. A pass leads to Stalk, or to Leave once the count reaches
                // a fresh roll of 2 or 3. For example, a count of 3 always leaves. Any mismatch
                // leads to Attack.
                if (onScreen)
                {  
                    if(_haywireStare)
                    {
                        if (currHaywireCount >= UnityEngine.Random.Range(2, 4))
                        UpdateState(State.Leave);
                        else UpdateState(State.Stalk);
                    }
                    else UpdateState(State.Attack);
                }
                else { 
                    if(_haywireStare) UpdateState(State.Attack);
                    else
                    {
                        if (currHaywireCount >= UnityEngine.Random.Range(2, 4))
                        UpdateState(State.Leave);
                        else UpdateState(State.Stalk);
                    }
                }
            }
        }

        /// <summary>
        /// Follows the target while cloaked and not grabbable, then checks whether the target is
        /// close and in sight before starting Haywire.
        /// </summary>
        private void HandleStalk()
        {
            if (_stateImpulse)
            {
                _stateImpulse = false;
                _stateInitTimer = 1f;
                // Lasts the 1 s lead-in plus 2–4 s. The 5 s fallback only runs after that, while
                // the sight check keeps failing.
                _stateTimer = UnityEngine.Random.Range(2f, 4f) + _stateInitTimer;
                _stateFallbackTimer = 5f;

                _navMeshAgent.Warp(_rigidbody.transform.position);
                _navMeshAgent.ResetPath();
                _rigidbody.OverrideFollowPosition(_stateTimer, 10f, 30f);

                if (GameManager.Multiplayer()) { _photonView.RPC("CloakedRPC", RpcTarget.All, true); }
                else
                {
                    CloakedRPC(true);
                }

                if (GameManager.Multiplayer()) { _photonView.RPC("TogglePlayerCollision", RpcTarget.All, false); }
                else
                {
                    TogglePlayerCollision(false);
                }
                if (GameManager.Multiplayer())
                    _photonView.RPC("GrabEnabledRPC", RpcTarget.All, false);
                else
                    GrabEnabledRPC(false);
            }

            if (_stateInitTimer > 0f)
            {
                _stateInitTimer -= Time.deltaTime;
            }
            else if (_target)
            {
                // After the lead-in, the agent is warped every frame to 2.5 m behind the target,
                // opposite the way the player faces.
                _navMeshAgent.Warp(_target.transform.position + -_target.transform.forward * 2.5f);
            }


            _stateTimer -= Time.deltaTime;
            _enemy.Vision.StandOverride(0.25f);

            // Once the timer has run out, this check runs every frame: within 5 m and a 10 m
            // vision-mask ray that hits a Player-tagged object. The first passing frame starts
            // Haywire.
            if (_stateTimer <= 0f)
            {
                float distance = Vector3.Distance(_enemy.CenterTransform.position, _target.transform.position);
                bool withinView = false;

                Vector3 direction = _target.PlayerVisionTarget.VisionTransform.position - _enemy.Vision.VisionTransform.position;
                Ray visionRay = new Ray(_enemy.Vision.VisionTransform.position, direction);

                Physics.Raycast(visionRay, out var hitInfo, 10f, Enemy.VisionMask);

                if (hitInfo.transform != null && hitInfo.transform.CompareTag("Player")) withinView = true;
                else withinView = false;

                if (distance > 5f || !withinView)
                {
                    // Only failing frames drain the fallback. About 5 s of failed checks resets
                    // the visuals and the haywire count, then sends the enemy back to Roam.
                    _stateFallbackTimer -= Time.deltaTime;

                    if (_stateFallbackTimer <= 0f)
                    {
                        if (GameManager.Multiplayer()) { _photonView.RPC("GrabEnabledRPC", RpcTarget.All, true); }
                        else
                        {
                            GrabEnabledRPC(true);
                        }
                        if (GameManager.Multiplayer()) { _photonView.RPC("HaywireRPC", RpcTarget.All, false); }
                        else
                        {
                            HaywireRPC(false);
                        }
                        if (GameManager.Multiplayer()) { _photonView.RPC("EyeEmissionRPC", RpcTarget.All, 0); }
                        else
                        {
                            EyeEmissionRPC(0);
                        }
                        if (GameManager.Multiplayer()) { _photonView.RPC("EyeAlbedoRPC", RpcTarget.All, false); }
                        else
                        {
                            EyeAlbedoRPC(false);
                        }
                        currHaywireCount = 0;
                        UpdateState(State.Roam);
                    }
                }
                else
                {
                    // A disabled target ends the hunt instead of starting another Haywire.
                    if (!_target || _target.isDisabled) UpdateState(State.Roam);
                    else
                        UpdateState(State.Haywire);
                }
            }
        }

        /// <summary>
        /// Walks visibly to a random level point. It ends after a 10–12 s countdown that only
        /// drains while the body has been still for more than 2 s, so arriving and stopping also
        /// ends the state.
        /// </summary>
        private void HandleRoam()
        {
            if (_stateImpulse)
            {
                _enemy.StuckCount = 0;
                bool pointFound = false;

                _stateTimer = UnityEngine.Random.Range(10f, 12f);

                // Preferred: Level point between 10-25m
                LevelPoint point = SemiFunc.LevelPointGet(transform.position, 10f, 25f);

                if (!point)
                {
                    // Falls back to a point at any distance when none lies within 10–25 m.
                    point = SemiFunc.LevelPointGet(transform.position, 0f, 999f);
                }

                if (point && NavMesh.SamplePosition(
                    point.transform.position + UnityEngine.Random.insideUnitSphere * 3f,
                    out NavMeshHit hit, 5f, NavMesh.AllAreas))
                {
                    if (Physics.Raycast(hit.position, Vector3.down, 5f, LayerMask.GetMask("Default")))
                    {
                        _agentDestination = hit.position;
                        pointFound = true;
                    }
                }

                if (!pointFound)
                {
                    // The impulse stays set, so the search retries next frame.
                    return; // Continue searching next frame
                }

                _rigidbody.notMovingTimer = 0f;

                if (GameManager.Multiplayer()) { _photonView.RPC("CloakedRPC", RpcTarget.All, false); }
                else
                {
                    CloakedRPC(false);
                }
                if (GameManager.Multiplayer()) { _photonView.RPC("TogglePlayerCollision", RpcTarget.All, true); }
                else
                {
                    TogglePlayerCollision(true);
                }

                _stateImpulse = false;
            }
            else
            {
                // The destination is reapplied every frame after setup.
                _navMeshAgent.SetDestination(_agentDestination);
                // Track movement
                if (_rigidbody.notMovingTimer > 2f)
                {
                    _stateTimer -= Time.deltaTime;
                }

                if (_stateTimer <= 0f)
                {
                    UpdateState(State.Idle);
                }
            }

            // A forced leave goes to Idle. Idle then checks the same condition and moves on to
            // Leave.
            if (SemiFunc.EnemyForceLeave(_enemy)) UpdateState(State.Idle);
        }

        private void HandleIdle()
        {
            if (_stateImpulse)
            {
                _stateImpulse = false;
                // Waits 5–7 s. The countdown is frozen while EnemySpawnIdlePause returns true.
                _stateTimer = UnityEngine.Random.Range(5f, 7f);
                _navMeshAgent.Warp(_rigidbody.transform.position);
                _navMeshAgent.ResetPath();

                if (GameManager.Multiplayer()) { _photonView.RPC("CloakedRPC", RpcTarget.All, false); }
                else{ CloakedRPC(false); }
                if (GameManager.Multiplayer()) { _photonView.RPC("TogglePlayerCollision", RpcTarget.All, true); }
                else{ TogglePlayerCollision(true); }
            }

            if (!SemiFunc.EnemySpawnIdlePause())
            {
                if (_stateTimer > 0)
                {
                    _stateTimer -= Time.deltaTime;
                }
                else
                    UpdateState(State.Roam);

                // This runs after the timer branch. If both fire in one frame, the Leave request
                // replaces the Roam request, and both RPCs are sent.
                if (SemiFunc.EnemyForceLeave(_enemy)) UpdateState(State.Leave);

            }

        }

        /// <summary>
        /// Spawns visible with player collision, waits 5 s, then goes to Idle.
        /// </summary>
        private void HandleSpawn()
        {
            if (_stateImpulse)
            {
                _enemy.StuckCount = 0;

                // ForceCloakedRPC(true) is sent before CloakedRPC(false) on the same view.
                if (GameManager.Multiplayer()) { _photonView.RPC("ForceCloakedRPC", RpcTarget.All, true); }
                else
                {
                    ForceCloakedRPC(true);
                }
                if (GameManager.Multiplayer()) { _photonView.RPC("CloakedRPC", RpcTarget.All, false); }
                else
                {
                    CloakedRPC(false); 
                }
                if (GameManager.Multiplayer()) { _photonView.RPC("TogglePlayerCollision", RpcTarget.All, true); }
                else
                {
                    TogglePlayerCollision(true);
                }
                _stateImpulse = false;
                _stateTimer = 5f;
            }

            if (_stateTimer > 0f)
            {
                _stateTimer -= Time.deltaTime;
            }
            else
                UpdateState(State.Idle);
        }

        /// <summary>
        /// Cloaks, removes player collision, waits 2 s, then asks the parent to despawn. Only one
        /// request is made because of _despawnImpulse.
        /// </summary>
        public void HandleDespawn()
        {
            if (_stateImpulse)
            {
                _stateImpulse = false;
                _despawnImpulse = false;
                _navMeshAgent.Warp(_rigidbody.transform.position);
                _navMeshAgent.ResetPath();

                if (GameManager.Multiplayer()) { _photonView.RPC("CloakedRPC", RpcTarget.All, true); }
                else
                {
                    CloakedRPC(true);
                }

                if (GameManager.Multiplayer()) { _photonView.RPC("TogglePlayerCollision", RpcTarget.All, false); }
                else
                {
                    TogglePlayerCollision(false);
                }
                _stateTimer = 2f;
            }

            if (_stateTimer > 0f)
            {
                _stateTimer -= Time.deltaTime;
            }
            else if (!_despawnImpulse)
            {
                _despawnImpulse = true;
                _enemy.EnemyParent.Despawn();
            }
        }
        /// <summary>
        /// Walks to the position stored by OnInvestigate. It returns to Idle within 2 m of it, or
        /// after about 5 s of being stuck beyond the 2 s threshold. A forced leave goes to Leave.
        /// </summary>
        public void HandleInvestigate()
        {
            if (_stateImpulse)
            {
                _stateTimer = 5f;
                _enemy.Rigidbody.notMovingTimer = 0f; // Reset timer
                // The impulse frame only resets timers. Movement and the arrival check start on
                // the next frame.
                _stateImpulse = false; // Clear impulse
            }
            else
            {
                _enemy.NavMeshAgent.SetDestination(_agentDestination);

                // Track movement
                if (_enemy.Rigidbody.notMovingTimer > 2f)
                {
                    _stateTimer -= Time.deltaTime;
                }

                // Timer-based transition
                if (_stateTimer <= 0f)
                {
                    UpdateState(State.Idle);
                    return;
                }

                if (Vector3.Distance(transform.position, _agentDestination) < 2f) // Distance-based transition
                {
                    UpdateState(State.Idle);
                }
            }

            if (SemiFunc.EnemyForceLeave(_enemy))
            {
                UpdateState(State.Leave);
            }
        }

        // --- Event Handlers --- //
        public void OnInvestigate()
        {
            if (SemiFunc.IsMasterClientOrSingleplayer())
            {
                if ((_state == State.Idle || _state == State.Roam) || _state == State.Investigate)
                {
                    _agentDestination = _enemy.StateInvestigate.onInvestigateTriggeredPosition;
                    UpdateState(State.Investigate);
                }
            }
        }

        public void OnSpawn()
        {
            if (SemiFunc.IsMasterClientOrSingleplayer())
            {
                if (SemiFunc.EnemySpawn(_enemy))
                {
                    // Spawn state and spawn animation start only if SemiFunc.EnemySpawn reports
                    // success.
                    UpdateState(State.Spawn);

                    if (SemiFunc.IsMultiplayer())
                    {
                        _photonView.RPC("RPC_AnimateSpawn", RpcTarget.All);
                    }
                    else
                        RPC_AnimateSpawn();
                }
            }
        }

        /// <summary>
        /// The hurt sound plays wherever this is called. Only the authority turns a hit during
        /// Leave into Roam.
        /// </summary>
        public void OnHurt()
        {
            animator.SfxHurt();
            if (SemiFunc.IsMasterClientOrSingleplayer())
            {
                if (_state == State.Leave)
                {
                    UpdateState(State.Roam);
                }
            }
        }

        public void OnDeath()
        {
            animator.SfxDeath();

            // Camera shake and impact are applied around the enemy's position on every caller.
            // Only the authority despawns.
            GameDirector.instance.CameraShake.ShakeDistance(3f, 3f, 10f, transform.position, 0.5f);
            GameDirector.instance.CameraImpact.ShakeDistance(3f, 3f, 10f, transform.position, 0.05f);

            if (SemiFunc.IsMasterClientOrSingleplayer())
            {
               _enemy.EnemyParent.Despawn(); 
            }
        }

        /// <summary>
        /// Starts a hunt from Idle, Roam or Investigate. Stalk, Haywire and other active states
        /// ignore new sightings.
        /// </summary>
        public void OnSeenPlayer()
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;

            if (_state is State.Idle or State.Roam || _state == State.Investigate)
            {
                _target = _enemy.Vision.onVisionTriggeredPlayer;

                if (SemiFunc.IsMultiplayer())
                {
                    // The target is sent as a Photon view ID, which RPC_UpdateTarget maps back to
                    // a player on every client.
                    _photonView.RPC("RPC_UpdateTarget", RpcTarget.All, _target.photonView.ViewID);
                }
                else
                    RPC_UpdateTarget(_target.photonView.ViewID);

                UpdateState(State.Stalk);
            }
        }

        /// <summary>
        /// Counts down on every client. For example, 0.25 s after activation the collider is turned
        /// off.
        /// </summary>
        private void HurtColliderLogic()
        {
            if (hurtColliderTimer > 0f)
            {
                hurtColliderTimer -= Time.deltaTime;

                if (hurtColliderTimer <= 0f)
                {
                    hurtCollider.SetActive(false);
                }
            }
        }


        // --- RPCS --- //
        public void IdleBreakerSet()
        {
            if (SemiFunc.IsMultiplayer())
            {
                _photonView.RPC("IdleBreakerSetRPC", RpcTarget.All);
            }
            else
                IdleBreakerSetRPC();
        }
        /// <summary>
        /// Searches the player list for the matching view ID. If no player matches, the previous
        /// target is kept.
        /// </summary>
        [PunRPC]
        private void RPC_UpdateTarget(int targetViewID)
        {
            foreach (PlayerAvatar player in SemiFunc.PlayerGetList())
            {
                if (player.photonView.ViewID == targetViewID)
                {
                    _target = player;
                    break;
                }
            }
        }

        /// <summary>
        /// Applied on every client, so each client's _state matches the authority's. Setting
        /// _stateImpulse here as well keeps the authority's handler setup firing in multiplayer.
        /// </summary>
        [PunRPC]
        private void RPC_UpdateState(State state)
        {
            _state = state;
            _stateImpulse = true;
            _stateTimer = 0f;
        }

        [PunRPC]
        private void AttackImpulseRPC()
        {
            attackImpulse = true;
        }

        /// <summary>
        /// Places the hurt collider at the given point and turns its forward from that point toward
        /// the enemy's eyes. HurtColliderLogic hides it after 0.25 s.
        /// </summary>
        [PunRPC]
        public void ActivateHurtColliderRPC(Vector3 _position)
        {
            hurtCollider.transform.position = _position;
            hurtCollider.transform.rotation = Quaternion.LookRotation(_enemy.Vision.VisionTransform.position - _position);
            hurtCollider.SetActive(true);

            hurtColliderTimer = 0.25f;
        }

        [PunRPC]
        private void HaywireRPC(bool animate)
        {
            animator.SetHaywire(animate);
        }

        [PunRPC]
        private void RPC_AnimateSpawn()
        {
            animator.OnSpawn();
        }

        [PunRPC]
        private void IdleBreakerSetRPC()
        {
            idleBreakerTrigger = true;
        }
        [PunRPC]
        private void CloakedRPC(bool cloak)
        {
            _cloakTest.TriggerCloak(cloak);
        }
        [PunRPC]
        private void ForceCloakedRPC(bool cloak)
        {
            _cloakTest.ForceCloak(cloak);
        }
        [PunRPC]
        private void GrabEnabledRPC(bool grab)
        {
            grabbable.enabled = grab;
        }
        [PunRPC]
        private void EyeEmissionRPC(int state)
        {
            // 2 or more gives stareColor, 1 gives lookAwayColor, and 0 or below gives black
            // emission.
            _eyeMaterial.SetColor("_EmissionColor", state > 1 ? stareColor : state == 1 ? lookAwayColor : Color.black);
        }
        [PunRPC]
        private void EyeAlbedoRPC(bool black) => _eyeMaterial.SetColor("_AlbedoColor", black ? Color.black : originalEyeAlbedoColor);

        /// <summary>
        /// Only the targeted player's camera glitches, aims and zooms at the enemy. The mouth light
        /// turns on for everyone until DisableMouthLightRPC.
        /// </summary>
        [PunRPC]
        private void FreddyZoomRPC()
        {
            if (_target.isLocal)
            {
                CameraGlitch.Instance.PlayShort();
                CameraAim.Instance.AimTargetSet(_enemy.Vision.VisionTransform.position, 0.75f, 3f, base.gameObject, 90);
                CameraZoom.Instance.OverrideZoomSet(30f, 0.75f, 1f, 3f, base.gameObject, 50);
            }
            
            mouthLight.SetActive(true);    
        }

        [PunRPC]
        private void DisableMouthLightRPC()
        {
            mouthLight.SetActive(false);
        }

        /// <summary>
        /// Plays the hallucination overlay only for the targeted local player, and only when the
        /// flashing-screen setting is enabled. "LookAt" is set before "Go" so the animator picks
        /// the right variant.
        /// </summary>
        [PunRPC]
        private void HallucinationRPC(bool stare)
        {
            if (_target.isLocal && FreddyEnemy.useFlashingScreen.Value)
            {
                hallucinationCanvas.worldCamera = SemiFunc.MainCamera();

                hallucinationAnimator.SetBool("LookAt", stare);
                hallucinationAnimator.SetTrigger("Go");
            }
        }
        [PunRPC] 
        private void AttackLookatRPC()
        {
            if (_target.isLocal) CameraAim.Instance.AimTargetSet(_enemy.Vision.VisionTransform.position, 0.1f, 3f, base.gameObject, 90);
        }

        /// <summary>
        /// Sent every ticking frame of Haywire. The shake and eye override run on every client,
        /// while the do-not-look effect runs only for the local target during a look-away phase.
        /// </summary>
        [PunRPC]
        private void HaywireFXRPC(bool stare)
        {
            SemiFunc.CameraShake(0.1f, 0.1f);
            SemiFunc.PlayerEyesOverride(_target, _enemy.Vision.VisionTransform.position, 0.25f, base.gameObject);

            if (_target.isLocal)
            {
                if (!stare)
                {
                    SemiFunc.DoNotLookEffect(base.gameObject, true, true, true, true, true, false);
                }
            }
        }

        [PunRPC]
        private void WalkAnimationRPC(float mag)
        {
            animator.AnimateWalk(mag);
        }

        /// <summary>
        /// Turns the collider that interacts with players on or off. States where the enemy is
        /// cloaked turn it off.
        /// </summary>
        [PunRPC]
        private void TogglePlayerCollision(bool collide)
        {
            playerCollider.enabled = collide;
        }

        /// <summary>
        /// The values match the integer roll in HandleHaywire, which produces 0, 1 or 2.
        /// </summary>
        private enum HaywireType
        {
            LookAway = 0,
            LookAt = 1,
            LookAtThenAway = 2,
        }

        /// <summary>
        /// Sent in RPC_UpdateState and read by the handler switch in Update. Despawn and Stun are
        /// also entered from Update's override checks.
        /// </summary>
        public enum State
        {
            Spawn = 0,
            Idle = 1,
            Roam = 2,
            Stalk = 3,
            Haywire = 4,
            Attack = 5,
            Stun = 6,
            Leave = 7,
            Despawn = 8,
            Investigate = 9,
        }
    }
}
