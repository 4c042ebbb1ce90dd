/*
 * Turns calls to its public methods into C# events: each method raises one matching event and does
 * nothing when no listener is subscribed.
 */
using System;
using UnityEngine;

public class AnimationEventHandler : MonoBehaviour
{
    public event Action OnStartAttack;
    public event Action OnAttackDamaged;
    public event Action OnStopAttack;
    
    public event Action OnStartDodging;
    public event Action OnStopDodging;

    public event Action OnStopTakeDamage;
    
    public void StartAttack()
    {
        OnStartAttack?.Invoke();
    }
    
    public void AttackDamaged()
    {
        OnAttackDamaged?.Invoke();
    }

    /// <summary>
    /// Raises OnStopAttack, the event that pairs with OnStartAttack.
    /// </summary>
    public void StopDamaged()
    {
        OnStopAttack?.Invoke();
    }

    public void StartDodging()
    {
        OnStartDodging?.Invoke();
    }
    
    public void StopDodging()
    {
        OnStopDodging?.Invoke();
    }

    public void StopTakeDamage()
    {
        OnStopTakeDamage?.Invoke();
    }
}
