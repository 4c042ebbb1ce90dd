using Elbevo.Services.Interfaces;
using Reflex.Attributes;
using UnityEngine;

namespace Elbevo.Services
{
    /// <summary>
    /// Spielt die Hintergrundmusik einer Szene ueber den AudioManager ab.
    /// Der Track wechselt hart, ohne Ein- oder Ausblenden.
    /// </summary>
    public class MapMusic : MonoBehaviour
    {
        [Inject]
        private IAudioManager _audioManager;

        [Tooltip("Standardstueck. Gilt, solange kein MapTheme etwas anderes mitbringt.")]
        [SerializeField]
        private AudioClip musicLoop;

        [Tooltip("Im Hauptmenue an: dort gibt es niemanden, der die Musik anstossen " +
                 "wuerde. In der GameScene aus, sonst laeuft erst das Standardstueck und " +
                 "wird ein paar Sekunden spaeter vom Theme abgeloest -- ein hoerbarer Schnitt.")]
        [SerializeField]
        private bool playOnStart = true;

        void Start()
        {
            // With the flag off, nothing plays until SetTrack is called.
            if (playOnStart)
                Play(musicLoop);
        }

        /// <summary>
        /// Spielt das Stueck einer Map -- ohne eigenes, das Standardstueck.
        /// </summary>
        public void SetTrack(AudioClip track)
        {
            // A null or destroyed track falls back to the default piece.
            Play(track ? track : musicLoop);
        }

        private void Play(AudioClip clip)
        {
            // With no clip at all, nothing is passed on and the current music keeps playing.
            if (!clip)
                return;

            _audioManager.PlayMusic(clip);
        }
    }
}
