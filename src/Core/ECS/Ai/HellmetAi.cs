/*
 * The AI state of one unsteered hellmet as plain fields: base movement and build steps, look
 * direction, placement spot, target node, two timers, an aggro flag and a combat state, with
 * byte-backed enums.
 */
using System.Numerics;

namespace Elbevo.Core.ECS.Ai
{
    public enum BaseMoveStep : byte { Idle, ToBox, Home, Attack }

    public enum BuildStep : byte { None, Carrying, Built }

    public enum CombatState : byte { None, Engaging }

    /// <summary>
    /// The AI state of a hellmet that no player steers.
    /// </summary>
    public struct HellmetAi
    {
        public BaseMoveStep _baseStep;
        public BuildStep _buildStep;
        public Vector2 _look;
        public Vector2 _placementSpot;
        public Vector2 _targetNode;
        public float _buildStepTimer;
        public float _combatTimer;
        public bool _playerInAggroRange;
        public CombatState _combatState;
    }
}
