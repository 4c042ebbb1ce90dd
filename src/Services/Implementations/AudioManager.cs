/*
 * Forwards sound, music and volume calls to the AudioPlayer set through SetAudioPlayer. Until one
 * is set, the calls do nothing and the music queries report 0 or false.
 */
using Elbevo.Game;
using Elbevo.Services.Interfaces;
using UnityEngine;
using UnityEngine.Audio;

namespace Elbevo.Services.Implementations
{
    /// <summary>
    /// Hands every call to the AudioPlayer that Bootstrap gives it through SetAudioPlayer.
    /// </summary>
    public class AudioManager : IAudioManager
    {
        /// <summary>
        /// Null until SetAudioPlayer runs. A later call replaces the player, and passing null
        /// detaches it again.
        /// </summary>
        private AudioPlayer _audioPlayer;

        public void SetAudioPlayer(AudioPlayer audioPlayer) => _audioPlayer = audioPlayer;

        public void PlaySFX(AudioResource clip, Vector3 position, float volume = 1.0f) => _audioPlayer?.PlaySFX(clip, position, volume);

        public void PlaySFX(AudioClip clip, Vector3 position, float volume = 1.0f) => _audioPlayer?.PlaySFX(clip, position, volume);

        public void PlayMusic(AudioClip musicLoop) => _audioPlayer?.PlayMusic(musicLoop);

        public void StopMusic() => _audioPlayer?.StopMusic();

        /// <summary>
        /// These queries use Unity's bool conversion, which is also false for a destroyed
        /// AudioPlayer, so they fall back to 0 or false then as well.
        /// </summary>
        public float MusicTime => _audioPlayer ? _audioPlayer.MusicTime : 0f;

        public bool MusicIsPlaying => _audioPlayer && _audioPlayer.MusicIsPlaying;

        public float MusicEnergy => _audioPlayer ? _audioPlayer.MusicEnergy : 0f;

        public float MusicMood => _audioPlayer ? _audioPlayer.MusicMood : 0f;

        public bool HasMusicMood => _audioPlayer && _audioPlayer.HasMusicMood;

        public void SetMasterVolume(float linear01) => _audioPlayer?.SetMasterVolume(linear01);

        public void SetMusicVolume(float linear01) => _audioPlayer?.SetMusicVolume(linear01);

        public void SetSoundsVolume(float linear01) => _audioPlayer?.SetSoundsVolume(linear01);
    }
}
