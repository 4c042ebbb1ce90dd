/*
 * Makes a bot take only colliders with an Enemy component as targets.
 */
using UnityEngine;

public class Ally : BotCharacter
{
	protected override CharacterBase GetTarget(Collider collider)
	{
		return collider.GetComponent<Enemy>();
	}
}
