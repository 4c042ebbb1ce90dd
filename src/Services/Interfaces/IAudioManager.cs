using Elbevo.Game;
using UnityEngine;
using UnityEngine.Audio;

namespace Elbevo.Services.Interfaces
{
    public interface IAudioManager
    {
        /// <summary>
        /// Hands over the component that performs the playback.
        /// </summary>
        void SetAudioPlayer(AudioPlayer audioPlayer);

        // 3D spatial SFX.
        void PlaySFX(AudioResource clip, Vector3 position, float volume = 1.0f);
        void PlaySFX(AudioClip clip, Vector3 position, float volume = 1.0f);

        // starts 2D playback of the music loop
        void PlayMusic(AudioClip musicLoop);
        void StopMusic();

        // seconds into the current loop
        float MusicTime { get; }

        // true while music is playing
        bool MusicIsPlaying { get; }

        /// <summary>
        /// Analysis values of the current music, read while it plays.
        /// </summary>
        float MusicEnergy { get; }

        float MusicMood { get; }

        /// <summary>
        /// Tells whether MusicMood holds a value.
        /// </summary>
        bool HasMusicMood { get; }

        /// <summary>
        /// The volume setters take a linear level from 0 to 1.
        /// </summary>
        void SetMasterVolume(float linear01);

        void SetMusicVolume(float linear01);

        void SetSoundsVolume(float linear01);
    }
}
