/*
 * Base AI for bots. A periodic check picks a live target within detectionRange, patrols between
 * points when idle, and walks back to where it started when it strays past returnToPositionRange,
 * then heals there. Subclasses decide what counts as a target through GetTarget. The state lives
 * in three flags (isReturningToPosition, isHealing, isPatrolling) and the coroutines tied to them,
 * and attacking or taking damage clears all three. On death the tracked coroutines stop, and if
 * shouldResurrect is set the bot sinks into the ground, waits, reappears at its spawn point and
 * runs Init again.
 */
using System.Collections;
using UnityEngine;

public abstract class BotCharacter : CharacterBase
{
    public float detectionRange = 10f;
    public float returnToPositionRange = 15f;
    public float checkInterval = 0.5f;
    public float healRate = 5f;
    public float healAmountPerSecond = 2f;
    
    public Transform[] patrolPoints;
    public float patrolWaitTime = 2f;
    
    public float timeToStartDisappeare = 3f;
    public float timeToDisappeare = 3f;
    public float timeToResurrect = 5f;
    public bool shouldResurrect = false;
    public Transform resurrectPoint;
    
    public bool shouldReturnToStartPosition = true;
    
    private Vector3 initialPosition;
    private bool isReturningToPosition = false;
    private bool isHealing = false;
    private bool isPatrolling = false;
    private int currentPatrolIndex = 0;
    private Coroutine checkCoroutine;
    private Coroutine healCoroutine;
    private Coroutine patrolCoroutine;
    

    private Vector3 spawnPosition;

    /// <summary>
    /// Returns the component that makes this collider a target, or null when it is not one.
    /// </summary>
    protected abstract CharacterBase GetTarget(Collider collider);
    
    protected override void Awake()
    {
        base.Awake();
        
        // Resurrection puts the bot at resurrectPoint when one is set, otherwise where it stood at
        // Awake.
        spawnPosition = resurrectPoint == null ? transform.position : resurrectPoint.position;
        
        Init();
    }
    
    
    /// <summary>
    /// Runs at Awake and again at the end of ResurrectProcess, so it re-enables the agent, clears
    /// combat state, refills health and restarts the target check and the patrol.
    /// </summary>
    private void Init()
    {
        _agent.enabled = true;
        _currentState = State.None;
        _currentTarget = null;
        _currentCooldown = 0f;
            
        RefreshHealth();

        // initialPosition anchors both the leash distance and the walk home; after a resurrection
        // it equals spawnPosition.
        initialPosition = transform.position;
        checkCoroutine = StartCoroutine(CheckForTarget());
            
        if (patrolPoints != null && patrolPoints.Length > 0)
        {
            StartPatrolling();
        }
    }
    
    
    
    /// <summary>
    /// Every checkInterval seconds while alive, the leash test runs first, so it wins even
    /// mid-chase. Example: with returnToPositionRange 15, a bot 16 units from its anchor turns
    /// back. Only when the bot is not attacking, dodging or returning does it search for a target.
    /// </summary>
    private IEnumerator CheckForTarget()
    {
        while (IsAlive)
        {
            yield return new WaitForSeconds(checkInterval);

            if (!isReturningToPosition && Vector3.Distance(transform.position, initialPosition) > returnToPositionRange)
            {
                ReturnToInitialPosition();
            }
            else if (_currentState != State.Attack && 
                     _currentState != State.Dodge && 
                     !isReturningToPosition)
            {
                // The first collider, in the order OverlapSphere returns them, whose target is
                // alive wins; the rest are ignored.
                var colliders = Physics.OverlapSphere(transform.position, detectionRange);
                var foundTarget = false;
                
                foreach (var collider in colliders)
                {
                    var character = GetTarget(collider);
                    
                    if (character != null && character.IsAlive)
                    {
                        foundTarget = true;
                       
                        StopPatrolling();
                        _currentState = State.None;
                        _currentTarget = character;
                        break;
                    }
                }
                
                // Patrol resumes only when nothing was found and no target is still held from an
                // earlier check.
                if (!foundTarget && !isPatrolling && patrolPoints != null && patrolPoints.Length > 0 && _currentTarget == null)
                {
                    StartPatrolling();
                }
            }
        }
    }
    
    private void StartPatrolling()
    {
        // The flag guard keeps a second PatrolRoutine from running alongside the first.
        if (isPatrolling || patrolPoints == null || patrolPoints.Length == 0)
            return;
            
        isPatrolling = true;
        patrolCoroutine = StartCoroutine(PatrolRoutine());
    }
    
    private void StopPatrolling()
    {
        if (isPatrolling && patrolCoroutine != null)
        {
            StopCoroutine(patrolCoroutine);
        }
        isPatrolling = false;
    }
    
    /// <summary>
    /// Walks the points in order, waiting at each one until the agent arrives and then for
    /// patrolWaitTime. The index wraps with modulo, so with three points it goes 0, 1, 2, 0. The
    /// index only advances after a wait, so a patrol that was stopped and then resumed heads for
    /// the point it was going to.
    /// </summary>
    private IEnumerator PatrolRoutine()
    {
        while (isPatrolling && IsAlive)
        {
            if (patrolPoints == null || patrolPoints.Length == 0)
            {
                isPatrolling = false;
                yield break;
            }

            var targetPoint = patrolPoints[currentPatrolIndex].position;
            
            MoveTo(targetPoint);
            
            // Arrival means the path is computed, the agent is within stoppingDistance, and it
            // either has no path or has stopped moving.
            yield return new WaitUntil(() => 
                !_agent.pathPending && 
                _agent.remainingDistance <= _agent.stoppingDistance &&
                (!_agent.hasPath || _agent.velocity.sqrMagnitude == 0f)
            );
            
            yield return new WaitForSeconds(patrolWaitTime);
            
            currentPatrolIndex = (currentPatrolIndex + 1) % patrolPoints.Length;
        }
    }
    
    /// <summary>
    /// Breaks off combat and patrol and heads for initialPosition; the flag blocks target search
    /// until CheckPositionReached clears it.
    /// </summary>
    private void ReturnToInitialPosition()
    {
        StopAttack(true);

        StopPatrolling();
        
        isReturningToPosition = true;
        
        _agent.SetDestination(initialPosition);
        
        StartCoroutine(CheckPositionReached());
    }
    
    /// <summary>
    /// Polls every 0.5 s. Once the bot is within 1 unit of the anchor, it starts healing and
    /// resumes the patrol. If an attack, a hit or death clears the flag first, the loop just ends.
    /// </summary>
    private IEnumerator CheckPositionReached()
    {
        while (isReturningToPosition && IsAlive)
        {
            if (Vector3.Distance(transform.position, initialPosition) < 1f)
            {
                StartHealing();
                
                isReturningToPosition = false;
                
                if (patrolPoints != null && patrolPoints.Length > 0)
                {
                    StartPatrolling();
                }
                
                yield break;
            }
            
            yield return new WaitForSeconds(0.5f);
        }
    }
    
    private void StartHealing()
    {
        if (isHealing) return;
        
        isHealing = true;
        healCoroutine = StartCoroutine(HealProcess());
    }
    
    private void StopHealing()
    {
        if (isHealing && healCoroutine != null)
        {
            StopCoroutine(healCoroutine);
        }

        isHealing = false;
    }
    
    private IEnumerator HealProcess()
    {
        // Health is capped at 50 here. Every healRate seconds the bot gets what it heals in that time.
        while (isHealing && IsAlive && _health < 50)
        {
            // Example: with healAmountPerSecond 2 and healRate 5, each tick adds 10 before the
            // wait, so 38 goes to 48 at once and then to 50 after 5 s.
            _health = Mathf.Min(_health + Mathf.RoundToInt(healAmountPerSecond * healRate), 50);
            
            yield return new WaitForSeconds(healRate);
        }
            
        isHealing = false;
    }
    
    /// <summary>
    /// An attack cancels returning, healing and patrolling before the base attack runs.
    /// </summary>
    protected override void Attack()
    {
        if (isReturningToPosition || isHealing || isPatrolling)
        {
            StopReturning();
        }
        
        base.Attack();
    }
    
    private void StopReturning()
    {
        isReturningToPosition = false;
        StopHealing();
        StopPatrolling();
    }
    
    /// <summary>
    /// The cancel happens after the base class has handled the hit, so a bot struck on its way home
    /// stops blocking target search and stops healing.
    /// </summary>
    public override void TryTakeDamage(int damage)
    {
        base.TryTakeDamage(damage);
        
        if (isReturningToPosition || isHealing || isPatrolling)
        {
            StopReturning();
        }
    }
    
    /// <summary>
    /// Only these three coroutines are tracked. CheckPositionReached is left running, but its loop
    /// ends because the flags are cleared below.
    /// </summary>
    protected override void Die()
    {
        if (checkCoroutine != null)
        {
            StopCoroutine(checkCoroutine);
        }
        
        if (healCoroutine != null)
        {
            StopCoroutine(healCoroutine);
        }
        
        if (patrolCoroutine != null)
        {
            StopCoroutine(patrolCoroutine);
        }

        // The stopped coroutines no longer clear their flags, so Init after resurrection starts afresh.
        isReturningToPosition = isHealing = isPatrolling = false;

        base.Die();

        if (shouldResurrect)
        {
	        StartCoroutine(ResurrectProcess());
        }
    }

    /// <summary>
    /// Death timeline: wait timeToStartDisappeare, sink 5 units over timeToDisappeare, turn off the
    /// animator, wait timeToResurrect, then reappear. With the defaults 3, 3 and 5, the bot returns
    /// 11 s after dying.
    /// </summary>
    private IEnumerator ResurrectProcess()
    {
        yield return new WaitForSeconds(timeToStartDisappeare);
        
        _agent.enabled = false;
        
        var sinkStartPosition = transform.position;
        var sinkDepth = 5f;

        var sinkTimer = 0f;
        while (sinkTimer < timeToDisappeare)
        {
            sinkTimer += Time.deltaTime;
            // The last frame can push progress past 1, so the assignment after the loop pins the
            // final depth exactly.
            var progress = sinkTimer / timeToDisappeare;
            transform.position = sinkStartPosition + Vector3.down * (sinkDepth * progress);
            yield return null;
        }
        
        transform.position = sinkStartPosition + Vector3.down * sinkDepth;

        _animator.enabled = false;
        
        yield return new WaitForSeconds(timeToResurrect);
        
        transform.position = spawnPosition;
        
        _animator.enabled = true;
        // Rebind resets the animator so the revived bot starts from its default pose.
        _animator.Rebind();
        
        // Init sets initialPosition from the spawn point just assigned and restarts the target
        // check.
        Init();
    }
    
    /// <summary>
    /// Editor-only view of the selected bot: yellow detection radius, blue leash radius, a green
    /// marker and line to the anchor while playing, and cyan patrol points.
    /// </summary>
    private void OnDrawGizmosSelected()
    {
        Gizmos.color = Color.yellow;
        Gizmos.DrawWireSphere(transform.position, detectionRange);
        
        Gizmos.color = Color.blue;
        Gizmos.DrawWireSphere(transform.position, returnToPositionRange);
        
        if (Application.isPlaying)
        {
            Gizmos.color = Color.green;
            Gizmos.DrawWireSphere(initialPosition, 0.5f);
            Gizmos.DrawLine(transform.position, initialPosition);
        }
        
        if (patrolPoints != null && patrolPoints.Length > 0)
        {
            Gizmos.color = Color.cyan;
            for (int i = 0; i < patrolPoints.Length; i++)
            {
                if (patrolPoints[i] != null)
                {
                    Gizmos.DrawWireSphere(patrolPoints[i].position, 0.3f);
                    // Each point joins the next one; the last point, or one whose next point is
                    // missing, joins back to the first.
                    if (i < patrolPoints.Length - 1 && patrolPoints[i + 1] != null)
                    {
                        Gizmos.DrawLine(patrolPoints[i].position, patrolPoints[i + 1].position);
                    }
                    else if (patrolPoints[0] != null)
                    {
                        Gizmos.DrawLine(patrolPoints[i].position, patrolPoints[0].position);
                    }
                }
            }
        }
    }
}
