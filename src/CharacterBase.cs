/*
 * A NavMesh fighter that chases its current target with the agent, hits it once in range and then
 * waits out attackCooldown before it decides again. Update drives this each frame, while Attack,
 * TryTakeDamage and Die change the shared health, target, state and cooldown; subclasses override
 * them and choose _currentTarget. RefreshHealth must run first, since health starts at 0 and a
 * dead character does nothing.
 */
using UnityEngine;
using UnityEngine.AI;

/// <summary>
/// Base of the NavMesh fighters: health, damage and death, walking through the agent, and a melee
/// attack on the current target with a cooldown. Subclasses pick the target (BotCharacter).
/// </summary>
[RequireComponent(typeof(NavMeshAgent))]
public abstract class CharacterBase : MonoBehaviour
{
    public enum State { None, Attack, Dodge }

    public int maxHealth = 100;
    public int damage = 10;
    public float attackRange = 2f;
    public float attackCooldown = 1f;

    protected NavMeshAgent _agent;
    protected Animator _animator;
    protected int _health;
    protected State _currentState;
    protected CharacterBase _currentTarget;
    protected float _currentCooldown;

    public bool IsAlive => _health > 0;

    protected virtual void Awake()
    {
        _agent = GetComponent<NavMeshAgent>();
        _animator = GetComponent<Animator>();
    }

    protected virtual void Update()
    {
        if (!IsAlive)
            return;

        // The cooldown is floored at 0, so it reaches exactly 0 for the check below; with
        // attackCooldown 1 and 0.3 s frames it goes 0.7, 0.4, 0.1, 0.
        _currentCooldown = Mathf.Max(0f, _currentCooldown - Time.deltaTime);
        // An attack lasts until its cooldown has run out.
        if (_currentState == State.Attack && _currentCooldown == 0f)
            _currentState = State.None;

        // Nothing happens without a target or while an attack lasts.
        if (_currentTarget == null || _currentState != State.None)
            return;

        if (!_currentTarget.IsAlive)
        {
            StopAttack(true);
            return;
        }

        if (Vector3.Distance(transform.position, _currentTarget.transform.position) <= attackRange)
            Attack();
        else
            MoveTo(_currentTarget.transform.position);
    }

    public void MoveTo(Vector3 position)
    {
        if (_agent.enabled)
            _agent.SetDestination(position);
    }

    protected virtual void Attack()
    {
        _currentState = State.Attack;
        _currentCooldown = attackCooldown;
        // Halts the agent by sending it to its own position.
        MoveTo(transform.position);
        _currentTarget.TryTakeDamage(damage);
    }

    public void StopAttack(bool dropTarget)
    {
        _currentState = State.None;
        if (dropTarget)
            _currentTarget = null;
    }

    public virtual void TryTakeDamage(int amount)
    {
        if (!IsAlive)
            return;

        // Damage beyond the remaining health drives it negative until Die sets it to 0.
        _health -= amount;
        if (_health <= 0)
            Die();
    }

    protected virtual void Die()
    {
        _health = 0;
        StopAttack(true);
        MoveTo(transform.position);
    }

    public void RefreshHealth() => _health = maxHealth;
}
