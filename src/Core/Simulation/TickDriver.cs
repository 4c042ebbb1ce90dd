using System;

namespace Elbevo.Core.Simulation
{
    /// <summary>
    /// The client's 64 Hz clock. CurrentTick is the next tick to simulate. DriftTick keeps it
    /// ahead of the server by the measured round trip plus a margin, so inputs reach the server
    /// before it steps their tick: small errors speed the clock up or slow it down, large ones
    /// jump (a hard resync). A frame runs at most MaxCatchUpTicks ticks; the rest is dropped.
    /// </summary>
    public sealed class TickDriver
    {
        public const int TickRate = 64;
        public const float TickSeconds = 1f / TickRate;
        public const int MaxCatchUpTicks = 8;
        private const int HardResyncTicks = 16;
        private const int LeadMarginTicks = 2;

        private float _accumulator;
        private int _error;

        public int CurrentTick { get; private set; }
        public int HardResyncCount { get; private set; }
        public int CatchUpOverflowCount { get; private set; }
        public int DroppedCatchUpTicks { get; private set; }

        /// <summary>Adds a frame's time; returns how many ticks are due now.</summary>
        public int Advance(float deltaTime)
        {
            // Up to 10 % faster or slower while the lead is off by a few ticks.
            _accumulator += deltaTime * (1f + Math.Clamp(_error, -4, 4) * 0.025f);
            int due = (int)(_accumulator / TickSeconds);
            _accumulator -= due * TickSeconds;
            if (due <= MaxCatchUpTicks) return due;
            CatchUpOverflowCount++;
            DroppedCatchUpTicks += due - MaxCatchUpTicks;
            return MaxCatchUpTicks;
        }

        /// <summary>Marks CurrentTick as simulated.</summary>
        public void CompleteTick() => CurrentTick++;

        /// <param name="serverTick">The tick of a snapshot that echoed this client's time stamp.</param>
        /// <param name="secondsSinceStamp">The round trip: level time now minus the echoed stamp.</param>
        public void DriftTick(int serverTick, float secondsSinceStamp)
        {
            int target = serverTick + (int)Math.Ceiling(Math.Max(0f, secondsSinceStamp) * TickRate) + LeadMarginTicks;
            _error = target - CurrentTick;
            if (Math.Abs(_error) <= HardResyncTicks) return;
            HardResyncCount++;
            CurrentTick = target;
            _accumulator = 0;
            _error = 0;
        }
    }
}
