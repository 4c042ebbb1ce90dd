using System;
using UnityEngine.InputSystem;

namespace Elbevo.Services.Interfaces
{
    /// <summary>
    /// Owns the joined PlayerInput across scene changes.
    /// </summary>
    public interface IInputHandler
    {
        event Action OnInputConnected;

        /// <summary>
        /// Turns joining on or off at the PlayerInputManager.
        /// </summary>
        void SetAcceptInput(bool acceptInput);

        void SetPlayerInputManager(PlayerInputManager playerInputManager);

        PlayerInputManager PlayerInputManager { get; }

        /// <summary>
        /// Null until a player joins and again after ReleasePlayer.
        /// </summary>
        PlayerInput PlayerInput { get; }

        /// <summary>
        /// Destroys the joined PlayerInput and unpairs its devices, so the next
        /// controller press re-joins. Call it when a player must re-assert their
        /// controller identity (e.g. returning to the title screen) - not on
        /// ordinary scene changes, which keep the joined player.
        /// </summary>
        void ReleasePlayer();
    }
}
