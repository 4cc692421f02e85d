// Stand-in for R.E.P.O.'s own types: the enemy's parts, players, the level, the host's enemy rules,
// and camera and player effects that only keep what they were last told (in EffectLog).
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;

/// <summary>
/// Gives the enemy code a small world driven by frame updates and static fields. The navmesh agent
/// moves its transform by at most speed × deltaTime per Update and lands exactly on the destination
/// once it is within reach: at 3 m/s and a 0.1 s frame, that is 0.3 m a frame. Stop skips movement
/// until its timer runs out, and the rigidbody's LateUpdate counts how long the position stays
/// unchanged. Level point queries filter LevelGenerator.Instance's list by distance and return a
/// random point or the furthest one, or null when none fits. SemiFunc answers from plain static
/// flags and from each enemy's forceLeave field, so tests steer spawning, multiplayer and leaving
/// by setting them.
/// </summary>
public enum EnemyState { None, Despawn }

public class Enemy : MonoBehaviour
{
    public EnemyNavMeshAgent NavMeshAgent;
    public EnemyRigidbody Rigidbody;
    public Transform CenterTransform;
    public EnemyVision Vision;
    public EnemyOnScreen OnScreen;
    public EnemyStateInvestigate StateInvestigate;
    public EnemyParent EnemyParent;
    public EnemyHealth Health;

    public EnemyState CurrentState;
    public int StuckCount;

    // Set by the host.
    public bool stunned;
    public bool forceLeave;

    public static int VisionMask = -1;

    public bool IsStunned() => stunned;
}

// Walks its transform toward the destination at a fixed speed.
public class EnemyNavMeshAgent : MonoBehaviour
{
    public float speed = 3f;
    private float _stopTimer;

    public Vector3? Destination { get; private set; }
    public Vector3 AgentVelocity { get; private set; }

    public void SetDestination(Vector3 destination) => Destination = destination;
    public void ResetPath() => Destination = null;
    public void Warp(Vector3 position) => transform.position = position;
    public void Stop(float time) => _stopTimer = time;

    private void Update()
    {
        AgentVelocity = Vector3.zero;
        if (_stopTimer > 0f)
        {
            _stopTimer -= Time.deltaTime;
            return;
        }
        if (Destination is not Vector3 destination || Time.deltaTime <= 0f) return;

        Vector3 to = destination - transform.position;
        Vector3 step = to.magnitude <= speed * Time.deltaTime ? to : to.normalized * (speed * Time.deltaTime);
        transform.position += step;
        AgentVelocity = step / Time.deltaTime;
    }
}

public class EnemyRigidbody : MonoBehaviour
{
    public float notMovingTimer;
    public (float time, float speed, float lerp) followOverride;
    private Vector3 _lastPosition;

    public void OverrideFollowPosition(float time, float speed, float lerp) => followOverride = (time, speed, lerp);

    private void LateUpdate()
    {
        notMovingTimer = transform.position == _lastPosition ? notMovingTimer + Time.deltaTime : 0f;
        _lastPosition = transform.position;
    }
}

public class EnemyVision : MonoBehaviour
{
    public PlayerAvatar onVisionTriggeredPlayer;
    public Transform VisionTransform;
    public float standOverrideTimer;

    public void StandOverride(float time) => standOverrideTimer = time;
}

public class EnemyOnScreen : MonoBehaviour
{
    public bool GetOnScreen(PlayerAvatar player) =>
        Vector3.Angle(player.transform.forward, transform.position - player.transform.position) <= 60f;
}

public class EnemyStateInvestigate : MonoBehaviour
{
    public Vector3 onInvestigateTriggeredPosition;
}

public class EnemyHealth : MonoBehaviour
{
    public int health = 100;
    public int healthCurrent = 100;
}

public class EnemyParent : MonoBehaviour
{
    // The enemy leaves the level.
    public void Despawn() => gameObject.SetActive(false);
}

public class EnemySetup : ScriptableObject { }

public class PhysGrabObject : MonoBehaviour { }

public class SpringQuaternion { }

public class Sound
{
    public readonly List<Vector3> played = new List<Vector3>();

    public void Play(Vector3 position) => played.Add(position);
}

public class PlayerAvatar : MonoBehaviour
{
    public PhotonView photonView;
    public PlayerHealth playerHealth;
    public PlayerVisionTarget PlayerVisionTarget;
    public bool isLocal;
    public bool isDisabled;
}

public class PlayerVisionTarget : MonoBehaviour
{
    public Transform VisionTransform;
}

public class PlayerHealth : MonoBehaviour
{
    public int health = 100;

    public void HurtOther(int damage, Vector3 hurtPosition, bool savingGrace, int enemyIndex) => health -= damage;
}

public class LevelPoint : MonoBehaviour { }

public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;

    public bool Generated;
    public List<LevelPoint> LevelPoints = new List<LevelPoint>();

    private void Awake() => Instance = this;
}

public class GameManager
{
    public static bool multiplayer;

    public static bool Multiplayer() => multiplayer;
}

public class GameDirector
{
    public static GameDirector instance = new GameDirector();

    public List<PlayerAvatar> PlayerList = new List<PlayerAvatar>();
    public CameraShake CameraShake = new CameraShake(nameof(CameraShake));
    public CameraShake CameraImpact = new CameraShake(nameof(CameraImpact));
}

// What the camera and player effects were last told, by name.
public static class EffectLog
{
    public static readonly Dictionary<string, object[]> Last = new Dictionary<string, object[]>();

    public static void Keep(string effect, params object[] args) => Last[effect] = args;
}

public class CameraShake
{
    private readonly string _name;

    public CameraShake(string name) => _name = name;

    public void ShakeDistance(float strength, float distanceMin, float distanceMax, Vector3 position, float time) =>
        EffectLog.Keep(_name + ".ShakeDistance", strength, distanceMin, distanceMax, position, time);
}

public class CameraGlitch
{
    public static CameraGlitch Instance = new CameraGlitch();

    public void PlayShort() => EffectLog.Keep("CameraGlitch.PlayShort");
}

public class CameraAim
{
    public static CameraAim Instance = new CameraAim();

    public void AimTargetSet(Vector3 position, float time, float speed, GameObject obj, int priority) =>
        EffectLog.Keep("CameraAim.AimTargetSet", position, time, speed, obj, priority);
}

public class CameraZoom
{
    public static CameraZoom Instance = new CameraZoom();

    public void OverrideZoomSet(float zoom, float time, float speedIn, float speedOut, GameObject obj, int priority) =>
        EffectLog.Keep("CameraZoom.OverrideZoomSet", zoom, time, speedIn, speedOut, obj, priority);
}

public static class SemiFunc
{
    public static bool spawnIdlePause;
    private static Camera _mainCamera;

    public static bool IsMultiplayer() => GameManager.Multiplayer();
    public static bool IsMasterClientOrSingleplayer() => !GameManager.Multiplayer() || PhotonNetwork.IsMasterClient;
    public static List<PlayerAvatar> PlayerGetList() => GameDirector.instance.PlayerList;

    public static bool EnemySpawn(Enemy enemy) => true;
    public static bool EnemySpawnIdlePause() => spawnIdlePause;
    public static bool EnemyForceLeave(Enemy enemy) => enemy.forceLeave;
    public static int EnemyGetIndex(Enemy enemy) => Scene.Components.OfType<Enemy>().ToList().IndexOf(enemy);

    public static LevelPoint LevelPointGet(Vector3 position, float minDistance, float maxDistance)
    {
        var points = LevelGenerator.Instance.LevelPoints
            .Where(p => Vector3.Distance(p.transform.position, position) is var d && d >= minDistance && d <= maxDistance)
            .ToList();
        return points.Count == 0 ? null : points[Random.Range(0, points.Count)];
    }

    public static LevelPoint LevelPointGetPlayerDistance(Vector3 playerPosition, float minDistance, float maxDistance) =>
        LevelPointGet(playerPosition, minDistance, maxDistance);

    public static LevelPoint LevelPointGetFurthestFromPlayer(Vector3 playerPosition, float minDistance) =>
        LevelGenerator.Instance.LevelPoints
            .Where(p => Vector3.Distance(p.transform.position, playerPosition) >= minDistance)
            .OrderByDescending(p => Vector3.Distance(p.transform.position, playerPosition))
            .FirstOrDefault();

    public static Camera MainCamera() => _mainCamera ??= new GameObject("Main Camera").AddComponent<Camera>();

    public static void CameraShake(float strength, float time) => EffectLog.Keep("SemiFunc.CameraShake", strength, time);

    public static void PlayerEyesOverride(PlayerAvatar player, Vector3 position, float time, GameObject obj) =>
        EffectLog.Keep("SemiFunc.PlayerEyesOverride", player, position, time, obj);

    public static void DoNotLookEffect(GameObject obj, bool vignette, bool zoom, bool saturation, bool contrast, bool shake, bool glitch) =>
        EffectLog.Keep("SemiFunc.DoNotLookEffect", obj, vignette, zoom, saturation, contrast, shake, glitch);

    // Plain: the spring reaches its target at once.
    public static Quaternion SpringQuaternionGet(SpringQuaternion spring, Quaternion target) => target;

    // The direction turned toward forward until it lies within maxAngle of it.
    public static Vector3 ClampDirection(Vector3 direction, Vector3 forward, float maxAngle)
    {
        if (Vector3.Angle(direction, forward) <= maxAngle) return direction;
        Vector3 axis = Vector3.Cross(forward, direction);
        if (axis == Vector3.zero) return forward.normalized * direction.magnitude;
        return Quaternion.AngleAxis(maxAngle, axis) * forward.normalized * direction.magnitude;
    }
}
