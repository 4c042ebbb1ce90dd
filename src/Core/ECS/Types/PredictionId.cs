using System;

namespace Elbevo.Core.ECS.Types
{
    /// <summary>
    /// Names a spawn the same way on every machine that simulates it: the tick it was made in
    /// and its place among that tick's spawns.
    /// </summary>
    public struct PredictionId : IEquatable<PredictionId>
    {
        public int _tick;
        public ushort _sequence;

        public PredictionId(int tick, ushort sequence)
        {
            _tick = tick;
            _sequence = sequence;
        }

        public bool Equals(PredictionId other) => _tick == other._tick && _sequence == other._sequence;
        public override bool Equals(object obj) => obj is PredictionId p && Equals(p);
        public override int GetHashCode() => _tick * 65599 + _sequence;
        public static bool operator ==(PredictionId a, PredictionId b) => a.Equals(b);
        public static bool operator !=(PredictionId a, PredictionId b) => !a.Equals(b);
    }
}
