/*
 * Plays sound effects decoded from a bank file through AudioSources hung under the game's
 * AudioManager. Load fills a static clip table once. EnsureReady lazily attaches one instance of
 * this component to the AudioManager's object with twelve one-shot voices, so Play and Loop do
 * nothing until that manager exists. Play rotates through the one-shot voices, while Loop creates
 * a looping voice under a given transform. Update then rescales every voice each frame, fades
 * localized ones by distance to local players, and pauses or resumes them with game time.
 * ResetForLevel stops everything and disables the loops.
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
        /// <summary>
        /// Gain and Pitch are base values: Update multiplies them by master volume, falloff and
        /// time scale each frame instead of using them as written.
        /// </summary>
        internal sealed class Voice
        {
            internal AudioSource Source;
            internal bool Paused;
            internal bool Localized;
            internal float Gain = 0.55f;
            internal float Pitch = 1f;
            internal bool Enabled = true;
        }

        private static AbilityAudio instance;
        private static readonly Dictionary<string, AudioClip> clips = new Dictionary<string, AudioClip>();
        /// <summary>
        /// Unscaled time of the last accepted Play for each clip name, used to drop repeats.
        /// </summary>
        private static readonly Dictionary<string, float> lastPlayed = new Dictionary<string, float>();
        private static readonly FieldInfo masterVolume = AccessTools.Field(typeof(AudioManager), "currentMasterVolume");
        private readonly List<Voice> voices = new List<Voice>();
        /// <summary>
        /// Ring of one-shot voices; next only ever increases and is taken modulo the length.
        /// </summary>
        private readonly Voice[] shots = new Voice[12];
        private readonly List<Vector2> localPlayers = new List<Vector2>();
        private AudioManager manager;
        private int next;

        internal static void Load(string directory)
        {
            // Clips are static, so once any clip has loaded, later calls return at once.
            if (clips.Count > 0) return;
            // Layout read here is a 4-byte ASCII tag, Int32 sample rate, Int32 clip count, then
            // per clip a length-prefixed name, an Int32 sample count and that many Int16 mono
            // samples.
            using (var reader = new BinaryReader(File.OpenRead(Path.Combine(directory, "shift-sfx.bank"))))
            {
                if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != "BSS1")
                    throw new InvalidDataException("Invalid Shift sound bank");
                int sampleRate = reader.ReadInt32();
                int count = reader.ReadInt32();
                if (sampleRate < 8000 || sampleRate > 48000 || count < 1 || count > 64)
                    throw new InvalidDataException("Invalid Shift sound bank header");
                for (int clip = 0; clip < count; clip++)
                {
                    string name = reader.ReadString();
                    int length = reader.ReadInt32();
                    // Caps each clip at three seconds, e.g. at 22050 Hz at most 66150 samples.
                    if (length < 1 || length > sampleRate * 3)
                        throw new InvalidDataException("Invalid Shift sound length");
                    var samples = new float[length];
                    for (int sample = 0; sample < length; sample++)
                        samples[sample] = reader.ReadInt16() / 32768f;
                    var audio = AudioClip.Create("Bopl Shift " + name, length, 1, sampleRate, false);
                    audio.SetData(samples, 0);
                    // A repeated clip name throws from Dictionary.Add and aborts the load.
                    clips.Add(name, audio);
                }
                // Bytes left after the last clip make the whole bank count as invalid.
                if (reader.BaseStream.Position != reader.BaseStream.Length)
                    throw new InvalidDataException("Unexpected Shift sound data");
            }
            Plugin.Log.LogInfo("Loaded " + clips.Count + " original Shift sound effects");
        }

        private static bool EnsureReady()
        {
            if (instance != null) return true;
            var native = AudioManager.Get();
            if (native == null) return false;
            instance = native.gameObject.AddComponent<AbilityAudio>();
            instance.manager = native;
            for (int slot = 0; slot < instance.shots.Length; slot++)
                instance.shots[slot] = instance.NewVoice(native.transform, false);
            Plugin.Log.LogInfo("Shift sound voices attached to native AudioManager");
            return true;
        }

        private Voice NewVoice(Transform parent, bool loop)
        {
            var owner = new GameObject(loop ? "Shift ambient sound" : "Shift action sound");
            owner.transform.SetParent(parent, false);
            var source = owner.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.loop = loop;
            // The source is fully 2D; localized voices get their distance falloff in Update
            // instead.
            source.spatialBlend = 0f;
            var voice = new Voice { Source = source };
            voices.Add(voice);
            return voice;
        }

        internal static void Play(string name, float gain = 0.55f, float pitch = 1f)
        {
            if (!EnsureReady()) return;
            float previous;
            // A repeat within 0.06 seconds is ignored without refreshing the timestamp, so the
            // window counts from the last accepted play.
            if (lastPlayed.TryGetValue(name, out previous) && Time.unscaledTime - previous < 0.06f) return;
            lastPlayed[name] = Time.unscaledTime;
            // With twelve slots the thirteenth call reuses the first voice, and Stop cuts it off
            // if it is still sounding.
            var voice = instance.shots[instance.next++ % instance.shots.Length];
            voice.Source.Stop();
            voice.Paused = false;
            voice.Gain = gain;
            voice.Pitch = pitch;
            // An unknown name, or a call before Load, throws KeyNotFoundException here.
            voice.Source.clip = clips[name];
            voice.Source.volume = gain * instance.Volume();
            voice.Source.pitch = pitch;
            voice.Source.Play();
        }

        internal static Voice Loop(Transform owner, string name, float gain, bool localized = false)
        {
            if (!EnsureReady()) return null;
            // Every call makes a new GameObject. The loop is not started here; Update plays it on
            // the next unfrozen frame.
            var voice = instance.NewVoice(owner, true);
            voice.Source.clip = clips[name];
            voice.Gain = gain;
            voice.Localized = localized;
            return voice;
        }

        private float Volume()
        {
            // The manager is looked up again if it was destroyed; with none, volume is 0 and all
            // voices go silent.
            if (manager == null) manager = FindObjectOfType<AudioManager>();
            return manager == null ? 0f : Mathf.Clamp01((float)masterVolume.GetValue(manager) * manager.sfxVolume);
        }

        private void Update()
        {
            // Rebuilds the positions of living local players: the body from ExpansionActors when
            // present, otherwise the first active ability object.
            localPlayers.Clear();
            foreach (var updatable in Updater.updatables)
            {
                var slime = updatable as SlimeController;
                if (slime == null || slime.IsDestroyed) continue;
                var player = PlayerHandler.Get().GetPlayer(slime.playerNumber);
                if (player == null || !player.IsLocalPlayer || !player.IsAlive) continue;
                var body = ExpansionActors.CurrentBody(slime);
                if (body != null)
                {
                    localPlayers.Add((Vector2)(Vector3)body.position);
                    continue;
                }
                foreach (var ability in slime.abilities)
                {
                    if (ability == null || ability.IsDestroyed || !ability.gameObject.activeInHierarchy) continue;
                    localPlayers.Add(ability.transform.position);
                    break;
                }
            }
            float volume = Volume();
            bool frozen = GameTime.IsTimeStopped() || Time.timeScale <= 0.001f;
            // Walking backwards lets destroyed sources be removed without skipping the next entry.
            for (int index = voices.Count - 1; index >= 0; index--)
            {
                var voice = voices[index];
                var source = voice.Source;
                if (source == null) { voices.RemoveAt(index); continue; }
                float falloff = 1f;
                if (voice.Localized)
                {
                    falloff = 0f;
                    foreach (var player in localPlayers)
                        falloff = Mathf.Max(falloff, Mathf.Clamp01((24f - Vector2.Distance(player, source.transform.position)) / 18f));
                }
                source.volume = voice.Gain * volume * falloff;
                source.pitch = voice.Pitch * Mathf.Clamp((float)GameTime.PlayerTimeScale, 0.35f, 2f);
                // These are stopped rather than paused, so they start from the beginning if
                // playing resumes.
                if (!source.gameObject.activeInHierarchy || !voice.Enabled) { source.Stop(); voice.Paused = false; continue; }
                if (frozen)
                {
                    // Paused and flagged so the sound resumes at the same point once time runs
                    // again.
                    if (source.isPlaying) { source.Pause(); voice.Paused = true; }
                    continue;
                }
                if (voice.Paused) { source.UnPause(); voice.Paused = false; }
                // This is what first starts loops created by Loop, and restarts any that stopped.
                if (source.loop && !source.isPlaying) source.Play();
            }
        }

        internal static void ResetForLevel()
        {
            if (instance == null) return;
            // Clearing timestamps keeps the repeat filter from carrying over into the new level.
            lastPlayed.Clear();
            foreach (var voice in instance.voices)
            {
                if (voice.Source == null) continue;
                voice.Source.Stop();
                voice.Paused = false;
                // Disabled loops stay stopped, because Update stops disabled voices every frame;
                // one-shot voices stay usable.
                if (voice.Source.loop) voice.Enabled = false;
            }
        }
    }
}
