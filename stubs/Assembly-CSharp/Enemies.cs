// Stand-in for the game's enemies: the base AI thinks every AIIntervalTime on the host, and the
// subclasses the plugin names each declare their own DoAIInterval, which the plugin patches.
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

public enum EnemySize { Small, Medium, Big }

public class EnemyType : ScriptableObject
{
    public string enemyName;
    public EnemySize EnemySize;
    public bool isOutsideEnemy;
    public GameObject enemyPrefab;
}

public class EnemyAI : NetworkBehaviour
{
    public EnemyType enemyType;
    public NavMeshAgent agent;
    public bool isEnemyDead, inSpecialAnimation, isOutside;
    public PlayerControllerB inSpecialAnimationWithPlayer, stunnedByPlayer;
    public Vector3 serverPosition;
    public float AIIntervalTime = 0.2f, stunNormalizedTimer;
    /// <summary>Records: how many times DoAIInterval ran to its end, and stuns taken.</summary>
    public int intervalsRun, stunsTaken;
    private float _sinceInterval;

    public virtual void Update()
    {
        if (isEnemyDead || !IsServer) return;
        if (stunNormalizedTimer > 0f) stunNormalizedTimer -= Time.deltaTime;
        _sinceInterval += Time.deltaTime;
        if (_sinceInterval < AIIntervalTime) return;
        _sinceInterval = 0f;
        DoAIInterval();
    }

    [MethodImpl(MethodImplOptions.NoInlining)] public virtual void DoAIInterval() => intervalsRun++;

    public void SetEnemyStunned(bool setToStunned, float setToStunTime = 1f, PlayerControllerB setStunnedByPlayer = null)
    {
        stunsTaken++;
        stunNormalizedTimer = setToStunned ? setToStunTime : 0f;
        stunnedByPlayer = setStunnedByPlayer;
    }

    public void SetEnemyOutside(bool outside = false) => isOutside = outside;
}

public class EnemyAICollisionDetect : MonoBehaviour
{
    public EnemyAI mainScript;
    /// <summary>
    /// Empty here; in the game this trigger passes player and enemy collisions on to mainScript, so
    /// in this stub touching a hitbox never reaches the AI.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] private void OnTriggerStay(Collider other) { }
}

public class CentipedeAI : EnemyAI
{
    public PlayerControllerB clingingToPlayer;
    private bool clingingToCeiling;
    [MethodImpl(MethodImplOptions.NoInlining)] public override void DoAIInterval() => base.DoAIInterval();
}

public class FlowerSnakeEnemy : EnemyAI
{
    public PlayerControllerB clingingToPlayer;
    [MethodImpl(MethodImplOptions.NoInlining)] public override void DoAIInterval() => base.DoAIInterval();
}

public class SandSpiderAI : EnemyAI
{
    public Transform meshContainer;
    public Vector3 meshContainerPosition, meshContainerTarget;
    private bool onWall;
    [MethodImpl(MethodImplOptions.NoInlining)] public override void DoAIInterval() => base.DoAIInterval();
}

public class CaveDwellerAI : EnemyAI
{
    public GrabbableObject propScript;
    [MethodImpl(MethodImplOptions.NoInlining)] public override void DoAIInterval() => base.DoAIInterval();
}

public class SpringManAI : EnemyAI
{
    [MethodImpl(MethodImplOptions.NoInlining)] public override void DoAIInterval() => base.DoAIInterval();
}

public class HoarderBugAI : EnemyAI
{
    [MethodImpl(MethodImplOptions.NoInlining)] public override void DoAIInterval() => base.DoAIInterval();
}

public class MaskedPlayerEnemy : EnemyAI
{
    [MethodImpl(MethodImplOptions.NoInlining)] public override void DoAIInterval() => base.DoAIInterval();
}

public class ForestGiantAI : EnemyAI
{
    [MethodImpl(MethodImplOptions.NoInlining)] public override void DoAIInterval() => base.DoAIInterval();
}
