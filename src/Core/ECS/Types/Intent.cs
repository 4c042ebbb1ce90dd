using System.Numerics;

namespace Elbevo.Core.ECS.Types
{
    /// <summary>
    /// One player's input for one tick. Move is a camera-relative world direction on foot and the
    /// raw stick in a vehicle; a zero look keeps the current facing.
    /// </summary>
    public struct Intent
    {
        public int _tick;
        public Vector2 _move;
        public Vector2 _look;
        public Vector2 _rotateVehicleTop;
        public bool _jump;
        public bool _carry;
        public bool _attack;
        public bool _switchHellmet;
        public bool _destroy;
        public bool _action;
        public bool _switchTask;
        public BoxBuildType _buildOrder;

        public Intent(int tick, Vector2 move, Vector2 look, Vector2 rotateVehicleTop, bool jump, bool carry,
            bool attack, bool switchHellmet, bool destroy, bool action, bool switchTask, BoxBuildType buildOrder)
        {
            _tick = tick;
            _move = move;
            _look = look;
            _rotateVehicleTop = rotateVehicleTop;
            _jump = jump;
            _carry = carry;
            _attack = attack;
            _switchHellmet = switchHellmet;
            _destroy = destroy;
            _action = action;
            _switchTask = switchTask;
            _buildOrder = buildOrder;
        }

        /// <summary>
        /// The held inputs only, for repeating an older input without firing its presses twice.
        /// </summary>
        public Intent WithoutOneShots() =>
            new Intent(_tick, _move, _look, _rotateVehicleTop, _jump, false, _attack, false, false, false, false, BoxBuildType.None);
    }
}
