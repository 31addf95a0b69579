// Stand-in for the audio library the game ships (MasterAudio): playlist controllers that play
// clips of a chosen playlist. Nothing is heard; a controller keeps its playlist, clip and state.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace DarkTonic.MasterAudio
{
    public class PlaylistController : MonoBehaviour
    {
        public enum PlaylistStates { NotInScene, Stopped, Playing, Paused, Crossfading }

        static readonly List<PlaylistController> todos = new List<PlaylistController>();
        public string ControllerName;
        public string PlaylistName { get; internal set; }
        public bool IsFading { get; set; }
        public float PlaylistVolume { get; set; } = 1f;
        public AudioClip CurrentPlaylistClip { get; internal set; }
        public PlaylistStates PlaylistState { get; set; } = PlaylistStates.Stopped;
        public AudioSource ActiveAudioSource { get; private set; }

        void Awake() { todos.Add(this); ActiveAudioSource = gameObject.AddComponent<AudioSource>(); }
        void OnDestroy() => todos.Remove(this);

        /// <summary>
        /// errorIfNotFound is ignored, so an unknown name just gives null; MasterAudio also logs an
        /// error in that case.
        /// </summary>
        public static PlaylistController InstanceByName(string playlistControllerName, bool errorIfNotFound = true)
            => todos.FirstOrDefault(p => p != null && p.ControllerName == playlistControllerName);

        internal void Tocar(AudioClip clip)
        {
            CurrentPlaylistClip = clip;
            ActiveAudioSource.clip = clip;
            ActiveAudioSource.Play();
            PlaylistState = PlaylistStates.Playing;
        }
    }

    public class MasterAudio : MonoBehaviour
    {
        /// <summary>The playlists the game ships: name and clips.</summary>
        public static readonly Dictionary<string, List<AudioClip>> Playlists = new Dictionary<string, List<AudioClip>>();

        public static void ChangePlaylistByName(string playlistControllerName, string playlistName, bool start = true)
        {
            var c = PlaylistController.InstanceByName(playlistControllerName);
            if (c == null || !Playlists.ContainsKey(playlistName)) return;
            c.PlaylistName = playlistName;
            if (start && Playlists[playlistName].Count > 0) c.Tocar(Playlists[playlistName][0]);
        }

        /// <summary>Plays the clip if the controller's playlist has it; false otherwise.</summary>
        public static bool TriggerPlaylistClip(string playlistControllerName, string clipName)
        {
            var c = PlaylistController.InstanceByName(playlistControllerName);
            if (c == null || c.PlaylistName == null || !Playlists.TryGetValue(c.PlaylistName, out var clips)) return false;
            var clip = clips.FirstOrDefault(x => x != null && x.name == clipName);
            if (clip == null) return false;
            c.Tocar(clip);
            return true;
        }
    }
}
