using UnityEngine;
using UnityEngine.SceneManagement;

namespace Elbevo.Boot
{
    /// <summary>
    /// Keeps the Boot scene loaded however the game is started: the Editor's
    /// "Play from any scene" and a player build that starts elsewhere both skip it.
    /// </summary>
    [DefaultExecutionOrder(-2000000000)]
    public class EnsureBootLoaded : MonoBehaviour
    {
        private const string BootSceneName = "Boot";

        private void Awake()
        {
            // The scene is not loaded again when Boot is already loaded, so scenes holding this
            // component never stack copies of it.
            if (SceneManager.GetSceneByName(BootSceneName).isLoaded)
            {
                return;
            }

            // Additive mode keeps the scene that play started from.
            SceneManager.LoadScene(BootSceneName, LoadSceneMode.Additive);
        }
    }
}
