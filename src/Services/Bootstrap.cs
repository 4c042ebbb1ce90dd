/*
 * Wires the scene's PlayerInputManager and AudioPlayer into the injected input and audio services
 * on Awake. It then applies the saved settings and adds MainMenu if this scene is active. Input is
 * enabled only after that, and destroying the object stops the API client.
 */
using Elbevo.Services.Interfaces;
using Reflex.Attributes;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace Elbevo.Services
{
    /// <summary>
    /// Einstiegspunkt der Anwendung in der BootstrapScene.
    /// Verkabelt Eingabe und Audio, wendet die gespeicherten Einstellungen an
    /// und laedt das Hauptmenue additiv dazu.
    /// </summary>
    public class Bootstrap : MonoBehaviour
    {
        [Inject]
        private IInputHandler _inputHandler;

        [Inject]
        private IGameApiClient _gameApiClient;

        [Inject]
        private IAudioManager _audioManager;

        [SerializeField]
        private PlayerInputManager playerInputManager;

        [SerializeField]
        private Elbevo.Game.AudioPlayer audioPlayer;

        void Awake()
        {
            _inputHandler.SetPlayerInputManager(playerInputManager);
            _audioManager.SetAudioPlayer(audioPlayer);
            // Placed after SetAudioPlayer because ApplyAll passes the saved volumes to the audio
            // manager.
            GameSettings.ApplyAll(_audioManager);

            if (SceneManager.GetActiveScene() == gameObject.scene)
            {
                SceneManager.LoadScene("MainMenu", LoadSceneMode.Additive);
            }

            _inputHandler.SetAcceptInput(true);
        }

        void OnDestroy()
        {
            _gameApiClient.Stop();
        }
    }
}
