/*
 * Plays the mod's sound effects through Unity AudioSources hung under the game's AudioManager.
 * Load decodes a sound bank file into clips once; the first Play or Loop call then attaches a
 * single AbilityAudio component and twelve reusable one-shot voices. Play rotates through those
 * voices, Loop adds a persistent looping voice under a caller's transform, and Update rescales
 * every voice each frame for game volume, player time scale, distance to local players and time
 * stops. ResetForLevel silences everything between levels and disables loop voices.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace BoplArsenal
{
    internal sealed class AbilityAudio : MonoBehaviour
    {
        private static AbilityAudio instance;
        private readonly List<Voice> voices = new List<Voice>();
        /// <summary>
        /// Fixed ring of one-shot voices; Play reuses slots in turn, so a thirteenth overlapping
        /// sound cuts off the first.
        /// </summary>
        private readonly Voice[] shots = new Voice[12];
        /// <summary>
        /// Positions of living local players, rebuilt each Update for localized voices.
        /// </summary>
        private readonly List<Vector2> localPlayers = new List<Vector2>();
        private AudioManager manager;
        private int next;

        internal static void Load(string directory)
        {
            // Load does nothing once any clip exists.
            if (clips.Count != 0) return;
            // Bank layout: a four-byte tag, the sample rate, the clip count, then per clip a
            // length-prefixed name, a sample count and that many 16-bit mono samples.
            using (BinaryReader reader = new BinaryReader(File.OpenRead(Path.Combine(directory, "shift-sfx.bank"))))
            {
                if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != "BSS1")
                    throw new InvalidDataException("Invalid Shift sound bank");
                int rate = reader.ReadInt32();
                int count = reader.ReadInt32();
                if (rate < 8000 || rate > 48000 || count < 1 || count > 64)
                    throw new InvalidDataException("Invalid Shift sound bank header");
                for (int clip = 0; clip < count; clip++)
                {
                    string name = reader.ReadString();
                    int length = reader.ReadInt32();
                    // Clips are limited to three seconds: at 44100 Hz, at most 132300 samples.
                    if (length < 1 || length > rate * 3) throw new InvalidDataException("Invalid Shift sound length");
                    float[] data = new float[length];
                    // 16-bit samples map into [-1, 1), so 16384 becomes 0.5.
                    for (int sample = 0; sample < length; sample++) data[sample] = reader.ReadInt16() / 32768.0f;
                    AudioClip created = AudioClip.Create("Bopl Shift " + name, length, 1, rate, false);
                    created.SetData(data, 0);
                    // A repeated clip name makes Dictionary.Add throw.
                    clips.Add(name, created);
                }
                // Bytes left over after the last clip cause the file to be rejected.
                if (reader.BaseStream.Position != reader.BaseStream.Length)
                    throw new InvalidDataException("Unexpected Shift sound data");
            }
            Plugin.Log.LogInfo("Loaded " + clips.Count + " original Shift sound effects");
        }

        private static bool EnsureReady()
        {
            if (instance != null) return true;
            AudioManager manager = AudioManager.Get();
            if (manager == null) return false;
            instance = manager.gameObject.AddComponent<AbilityAudio>();
            instance.manager = manager;
            for (int voice = 0; voice < instance.shots.Length; voice++)
                instance.shots[voice] = instance.NewVoice(manager.transform, false);
            Plugin.Log.LogInfo("Shift sound voices attached to native AudioManager");
            return true;
        }

        private Voice NewVoice(Transform parent, bool loop)
        {
            GameObject child = new GameObject(loop ? "Shift ambient sound" : "Shift action sound");
            child.transform.SetParent(parent, false);
            AudioSource source = child.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.loop = loop;
            source.spatialBlend = 0f;
            Voice voice = new Voice { Source = source };
            voices.Add(voice);
            return voice;
        }

        internal static void Play(string name, float gain = 0.55f, float pitch = 1)
        {
            if (!EnsureReady()) return;
            float previous;
            // The same sound requested again within 0.06 s of unscaled time is dropped; other
            // names are unaffected.
            if (lastPlayed.TryGetValue(name, out previous) && Time.unscaledTime - previous < 0.06f) return;
            lastPlayed[name] = Time.unscaledTime;
            // Round-robin slot; stopping it first lets the new clip start from the beginning.
            Voice voice = instance.shots[instance.next++ % instance.shots.Length];
            voice.Source.Stop();
            voice.Paused = false;
            voice.Gain = gain;
            voice.Pitch = pitch;
            // The name must be a key loaded by Load, or the dictionary indexer throws.
            voice.Source.clip = clips[name];
            voice.Source.volume = gain * instance.Volume();
            voice.Source.pitch = pitch;
            voice.Source.Play();
        }

        /// <summary>
        /// Creates a new looping voice parented to owner but does not start it; Update starts any
        /// enabled looping source that is not playing. Returns null before an AudioManager exists.
        /// </summary>
        internal static Voice Loop(
            Transform owner, string name, float gain, bool localized = false)
        {
            if (!EnsureReady()) return null;
            Voice voice = instance.NewVoice(owner, true);
            voice.Source.clip = clips[name];
            voice.Gain = gain;
            voice.Localized = localized;
            return voice;
        }

        private float Volume()
        {
            // Falls back to a scene search if the cached manager is gone; with none found, every
            // voice is muted.
            if (manager == null) manager = FindObjectOfType<AudioManager>();
            return manager == null ?
                0f :
                Mathf.Clamp01((float)masterVolume.GetValue(manager) * manager.sfxVolume);
        }

        private void Update()
        {
            localPlayers.Clear();
            foreach (MonoUpdatable updatable in Updater.updatables)
            {
                SlimeController slime = updatable as SlimeController;
                if (slime == null || slime.IsDestroyed) continue;
                Player player = PlayerHandler.Get().GetPlayer(slime.playerNumber);
                if (player == null || !player.IsLocalPlayer || !player.IsAlive) continue;
                PlayerBody body = ExpansionActors.CurrentBody(slime);
                // A player with a current body is located by that body; otherwise the first active
                // ability object of its slime stands in for its position.
                if (body != null) localPlayers.Add((Vector2)(Vector3)body.position);
                else
                    for (int ability = 0; ability < slime.abilities.Count; ability++)
                    {
                        AbilityMonoBehaviour mono = slime.abilities[ability];
                        if (mono == null || mono.IsDestroyed || !mono.gameObject.activeInHierarchy) continue;
                        localPlayers.Add(mono.transform.position);
                        break;
                    }
            }

            float volume = Volume();
            bool stopped = GameTime.IsTimeStopped() || Time.timeScale <= 0.001f;
            // Walks backwards so that removing voices whose AudioSource has been destroyed does
            // not skip entries.
            for (int voiceIndex = voices.Count - 1; voiceIndex >= 0; voiceIndex--)
            {
                Voice voice = voices[voiceIndex];
                AudioSource source = voice.Source;
                if (source == null) { voices.RemoveAt(voiceIndex); continue; }
                float distanceGain = 1;
                if (voice.Localized)
                {
                    // Localized voices take the loudest falloff over all local players: full
                    // within 6 units, 0.5 at 15, silent from 24 on.
                    distanceGain = 0;
                    for (int player = 0; player < localPlayers.Count; player++)
                        distanceGain = Mathf.Max(
                            distanceGain,
                            Mathf.Clamp01((24f - Vector2.Distance(localPlayers[player], source.transform.position)) / 18f));
                }
                source.volume = voice.Gain * volume * distanceGain;
                // Pitch is the voice's own pitch times the player time scale clamped to 0.35..2,
                // reapplied every frame.
                source.pitch = voice.Pitch * Mathf.Clamp((float)GameTime.PlayerTimeScale, 0.35f, 2f);
                if (!source.gameObject.activeInHierarchy || !voice.Enabled) { source.Stop(); voice.Paused = false; continue; }
                // During a time stop, playing sources are paused and marked, so they resume where
                // they were rather than restarting.
                if (stopped) { if (source.isPlaying) { source.Pause(); voice.Paused = true; } continue; }
                if (voice.Paused) { source.UnPause(); voice.Paused = false; }
                // Looping sources are started here, which is how a Loop voice first begins
                // playing.
                if (source.loop && !source.isPlaying) source.Play();
            }
        }

        internal static void ResetForLevel()
        {
            if (instance == null) return;
            lastPlayed.Clear();
            foreach (Voice voice in instance.voices)
            {
                if (voice.Source == null) continue;
                voice.Source.Stop();
                voice.Paused = false;
                // Looping voices stay silent while Enabled is false, because Update stops disabled
                // voices each frame.
                if (voice.Source.loop) voice.Enabled = false;
            }
        }

        internal sealed class Voice
        {
            internal AudioSource Source;
            /// <summary>
            /// Set when Update paused the source for a time stop, so the source is unpaused instead
            /// of replayed.
            /// </summary>
            internal bool Paused;
            internal bool Localized;
            /// <summary>
            /// Base volume before game volume and distance falloff are applied.
            /// </summary>
            internal float Gain = 0.55f;
            internal float Pitch = 1;
            internal bool Enabled = true;
        }

        private static readonly Dictionary<string, AudioClip> clips = new Dictionary<string, AudioClip>();
        private static readonly Dictionary<string, float> lastPlayed = new Dictionary<string, float>();
        private static readonly FieldInfo masterVolume = AccessTools.Field(typeof(AudioManager), "currentMasterVolume");
    }
}
