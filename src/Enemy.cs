using UnityEngine;

/// <summary>
/// The opposing NavMesh fighter; it goes for Ally components in range.
/// </summary>
public class Enemy : BotCharacter
{
    protected override CharacterBase GetTarget(Collider collider)
    {
        return collider.GetComponent<Ally>();
    }
}
