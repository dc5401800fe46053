// Stand-in of the Unity engine (not Unity): sound, animation and particles. Audio clips keep
// their samples for real; sources, animators, playables and particle systems play nothing and
// only hold the state that is set on them.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        float[] data;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length { get { return frequency > 0 ? (float)samples / frequency : 0f; } }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            // The stream argument is ignored here, and the clip always holds all its samples in
            // memory, starting at zero. In Unity, it marks a clip whose samples come from a reader
            // callback.
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
        }
        public bool GetData(float[] buffer, int offsetSamples)
        {
            Array.Copy(data, Math.Min(data.Length, offsetSamples * channels), buffer, 0, Math.Min(buffer.Length, Math.Max(0, data.Length - offsetSamples * channels)));
            return true;
        }
        public bool SetData(float[] buffer, int offsetSamples)
        {
            Array.Copy(buffer, 0, data, Math.Min(data.Length, offsetSamples * channels), Math.Min(buffer.Length, Math.Max(0, data.Length - offsetSamples * channels)));
            return true;
        }
    }

    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    /// Holds its clip and settings; "playing" lasts as long as the clip would, on the game's clock.
    public class AudioSource : Behaviour
    {
        float startedAt = -1f;
        bool paused;
        float pausedAt;
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public int priority { get; set; } = 128;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }
        public float dopplerLevel { get; set; } = 1f;

        public float time
        {
            get
            {
                if (startedAt < 0f || clip == null || clip.length <= 0f) return 0f;
                float t = ((paused ? pausedAt : Time.unscaledTime) - startedAt) * Math.Abs(pitch);
                return loop ? t % clip.length : Math.Min(t, clip.length);
            }
            set { startedAt = Time.unscaledTime - value / Math.Max(0.01f, Math.Abs(pitch)); }
        }
        public bool isPlaying
        {
            get
            {
                if (startedAt < 0f || paused || clip == null) return false;
                return loop || (Time.unscaledTime - startedAt) * Math.Abs(pitch) < clip.length;
            }
        }
        public void Play() { startedAt = Time.unscaledTime; paused = false; }
        public void Stop() { startedAt = -1f; paused = false; }
        public void Pause() { if (!paused) { paused = true; pausedAt = Time.unscaledTime; } }
        public void UnPause() { if (paused) { startedAt += Time.unscaledTime - pausedAt; paused = false; } }
        /// <summary>
        /// PlayOneShot and PlayClipAtPoint play nothing and change no state in this stub. Unity
        /// plays the clip once; for PlayClipAtPoint it does this through a temporary object that it
        /// creates at the position and destroys when the clip ends.
        /// </summary>
        public void PlayOneShot(AudioClip clip, float volumeScale) { }
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume) { }
    }

    public class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;
        public static bool pause { get; set; }
    }

    public enum AudioReverbPreset { Cave }

    public class AudioReverbFilter : Behaviour
    {
        public AudioReverbPreset reverbPreset { get; set; }
    }

    public class AudioEchoFilter : Behaviour
    {
        public float delay { get; set; } = 500f;
        public float decayRatio { get; set; } = 0.5f;
        public float wetMix { get; set; } = 1f;
        public float dryMix { get; set; } = 1f;
    }

    public static class AudioSettings
    {
        /// <summary>
        /// This stub always gives 48000, unlike Unity, which reports the rate of the active audio
        /// output.
        /// </summary>
        public static int outputSampleRate { get { return 48000; } }
    }

    public sealed class AnimationClip : Object
    {
        public float length { get; set; }
    }

    public class RuntimeAnimatorController : Object { }

    public class Avatar : Object
    {
        public bool isHuman { get; set; }
    }

    public enum HumanBodyBones
    {
        Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest, Neck, Head,
        LeftShoulder, RightShoulder, LeftUpperArm, RightUpperArm, LeftLowerArm, RightLowerArm, LeftHand, RightHand,
        LeftToes, RightToes, LeftEye, RightEye, Jaw, UpperChest = 54
    }

    public class Animator : Behaviour
    {
        readonly Dictionary<string, object> parameters = new Dictionary<string, object>();
        public Avatar avatar { get; set; }
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public bool applyRootMotion { get; set; }

        /// No rig is bound here, so no bone is found.
        public Transform GetBoneTransform(HumanBodyBones humanBoneId) { return null; }
        public void SetFloat(string name, float value) { parameters[name] = value; }
        public void SetInteger(string name, int value) { parameters[name] = value; }
        public void SetBool(string name, bool value) { parameters[name] = value; }
        public void SetTrigger(string name) { parameters[name] = true; }
        public void Rebind() { }
        /// <summary>
        /// Rebind and Update do nothing here, and the parameters set above are only stored. In
        /// Unity, those parameters drive the controller's state machine, which Update advances by
        /// deltaTime.
        /// </summary>
        public void Update(float deltaTime) { }
    }

    public struct HumanPose
    {
        public float[] muscles;
    }

    public class HumanPoseHandler : IDisposable
    {
        HumanPose pose = new HumanPose { muscles = new float[HumanTrait.MuscleCount] };
        public HumanPoseHandler(Avatar avatar, Transform root) { }
        /// <summary>
        /// The avatar and root are ignored, so this only hands back a copy of the muscles last
        /// given to SetHumanPose (all zeros at first). Unity reads and writes the pose on the
        /// transforms under root.
        /// </summary>
        public void GetHumanPose(ref HumanPose humanPose)
        {
            humanPose.muscles = (float[])pose.muscles.Clone();
        }
        public void SetHumanPose(ref HumanPose humanPose)
        {
            pose.muscles = (float[])humanPose.muscles.Clone();
        }
        public void Dispose() { }
    }

    public static class HumanTrait
    {
        public static int MuscleCount { get { return 95; } }
        /// <summary>
        /// These names are placeholders numbered 0 to 94, unlike Unity's, which name each muscle.
        /// </summary>
        public static string[] MuscleName { get; } = MakeNames();
        static string[] MakeNames()
        {
            var n = new string[95];
            for (int i = 0; i < n.Length; i++) n[i] = "Muscle " + i;
            return n;
        }
    }

    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }
    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }

    /// Holds its settings; emits nothing.
    public class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            public float constant, constantMin, constantMax, curveMultiplier;
            public AnimationCurve curve;
            public MinMaxCurve(float constant) : this() { this.constant = constant; constantMax = constant; }
            public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { mode = ParticleSystemCurveMode.Curve; curveMultiplier = multiplier; this.curve = curve; }
            public static implicit operator MinMaxCurve(float constant) { return new MinMaxCurve(constant); }
        }
        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            public Color color, colorMin, colorMax;
            public Gradient gradient;
            public MinMaxGradient(Color color) : this() { this.color = color; }
            public MinMaxGradient(Color min, Color max) : this() { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; }
            public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; this.gradient = gradient; }
            public static implicit operator MinMaxGradient(Color color) { return new MinMaxGradient(color); }
            public static implicit operator MinMaxGradient(Gradient gradient) { return new MinMaxGradient(gradient); }
        }
        public struct Burst
        {
            public float time; public MinMaxCurve count;
            public Burst(float time, short count) { this.time = time; this.count = count; }
        }

        internal class Settings
        {
            public bool loop = true, playOnAwake = true, noiseOn, colorOn, sizeOn, velocityOn, rotationOn, emissionOn = true;
            public float duration = 5f, gravityModifier, radius = 1f, angle = 25f, noiseStrength, noiseFrequency, noiseScroll;
            public int maxParticles = 1000;
            public MinMaxCurve startSpeed = 5f, startSize = 1f, startLifetime = 5f, startRotation, rateOverTime = 10f, size, x, y, z, rotZ;
            public MinMaxGradient startColor = Color.white, color;
            public ParticleSystemSimulationSpace simulationSpace;
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public Vector3 shapeRotation, shapePosition, shapeScale = Vector3.one;
            public ParticleSystemSimulationSpace velocitySpace;
            public Burst[] bursts = new Burst[0];
        }
        internal readonly Settings s = new Settings();
        bool playing;

        public MainModule main { get { return new MainModule(s); } }
        public EmissionModule emission { get { return new EmissionModule(s); } }
        public ShapeModule shape { get { return new ShapeModule(s); } }
        public NoiseModule noise { get { return new NoiseModule(s); } }
        public ColorOverLifetimeModule colorOverLifetime { get { return new ColorOverLifetimeModule(s); } }
        public SizeOverLifetimeModule sizeOverLifetime { get { return new SizeOverLifetimeModule(s); } }
        public VelocityOverLifetimeModule velocityOverLifetime { get { return new VelocityOverLifetimeModule(s); } }
        public RotationOverLifetimeModule rotationOverLifetime { get { return new RotationOverLifetimeModule(s); } }

        public bool isPlaying { get { return playing; } }
        public void Play() { playing = true; }
        public void Stop() { playing = false; }
        /// <summary>
        /// Both arguments are ignored because there are no particles to clear. Unity also stops
        /// child systems when withChildren is true.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) { playing = false; }
        public void Emit(int count) { }

        public struct MainModule
        {
            readonly Settings s; internal MainModule(Settings s) { this.s = s; }
            public bool loop { get { return s.loop; } set { s.loop = value; } }
            public bool playOnAwake { get { return s.playOnAwake; } set { s.playOnAwake = value; } }
            public float duration { get { return s.duration; } set { s.duration = value; } }
            public MinMaxCurve startSpeed { get { return s.startSpeed; } set { s.startSpeed = value; } }
            public MinMaxCurve startSize { get { return s.startSize; } set { s.startSize = value; } }
            public MinMaxCurve startLifetime { get { return s.startLifetime; } set { s.startLifetime = value; } }
            public MinMaxCurve startRotation { get { return s.startRotation; } set { s.startRotation = value; } }
            public MinMaxGradient startColor { get { return s.startColor; } set { s.startColor = value; } }
            public int maxParticles { get { return s.maxParticles; } set { s.maxParticles = value; } }
            /// <summary>
            /// Only the curve's constant is kept, so a random range or curve reads back as 0. Unity
            /// keeps the whole curve. The noise module's strength and scrollSpeed drop the rest of
            /// the curve in the same way.
            /// </summary>
            public MinMaxCurve gravityModifier { get { return s.gravityModifier; } set { s.gravityModifier = value.constant; } }
            public ParticleSystemSimulationSpace simulationSpace { get { return s.simulationSpace; } set { s.simulationSpace = value; } }
        }
        public struct EmissionModule
        {
            readonly Settings s; internal EmissionModule(Settings s) { this.s = s; }
            public bool enabled { get { return s.emissionOn; } set { s.emissionOn = value; } }
            public MinMaxCurve rateOverTime { get { return s.rateOverTime; } set { s.rateOverTime = value; } }
            public void SetBursts(Burst[] bursts) { s.bursts = (Burst[])bursts.Clone(); }
        }
        public struct ShapeModule
        {
            readonly Settings s; internal ShapeModule(Settings s) { this.s = s; }
            public ParticleSystemShapeType shapeType { get { return s.shapeType; } set { s.shapeType = value; } }
            public float radius { get { return s.radius; } set { s.radius = value; } }
            public float angle { get { return s.angle; } set { s.angle = value; } }
            public Vector3 rotation { get { return s.shapeRotation; } set { s.shapeRotation = value; } }
            public Vector3 position { get { return s.shapePosition; } set { s.shapePosition = value; } }
            public Vector3 scale { get { return s.shapeScale; } set { s.shapeScale = value; } }
        }
        public struct NoiseModule
        {
            readonly Settings s; internal NoiseModule(Settings s) { this.s = s; }
            public bool enabled { get { return s.noiseOn; } set { s.noiseOn = value; } }
            public MinMaxCurve strength { get { return s.noiseStrength; } set { s.noiseStrength = value.constant; } }
            public float frequency { get { return s.noiseFrequency; } set { s.noiseFrequency = value; } }
            public MinMaxCurve scrollSpeed { get { return s.noiseScroll; } set { s.noiseScroll = value.constant; } }
        }
        public struct ColorOverLifetimeModule
        {
            readonly Settings s; internal ColorOverLifetimeModule(Settings s) { this.s = s; }
            public bool enabled { get { return s.colorOn; } set { s.colorOn = value; } }
            public MinMaxGradient color { get { return s.color; } set { s.color = value; } }
        }
        public struct SizeOverLifetimeModule
        {
            readonly Settings s; internal SizeOverLifetimeModule(Settings s) { this.s = s; }
            public bool enabled { get { return s.sizeOn; } set { s.sizeOn = value; } }
            public MinMaxCurve size { get { return s.size; } set { s.size = value; } }
        }
        public struct VelocityOverLifetimeModule
        {
            readonly Settings s; internal VelocityOverLifetimeModule(Settings s) { this.s = s; }
            public bool enabled { get { return s.velocityOn; } set { s.velocityOn = value; } }
            public ParticleSystemSimulationSpace space { get { return s.velocitySpace; } set { s.velocitySpace = value; } }
            public MinMaxCurve x { get { return s.x; } set { s.x = value; } }
            public MinMaxCurve y { get { return s.y; } set { s.y = value; } }
            public MinMaxCurve z { get { return s.z; } set { s.z = value; } }
        }
        public struct RotationOverLifetimeModule
        {
            readonly Settings s; internal RotationOverLifetimeModule(Settings s) { this.s = s; }
            public bool enabled { get { return s.rotationOn; } set { s.rotationOn = value; } }
            public MinMaxCurve z { get { return s.rotZ; } set { s.rotZ = value; } }
        }
    }
}

namespace UnityEngine.Playables
{
    public enum DirectorUpdateMode { DSPClock, GameTime, UnscaledGameTime, Manual }

    public struct PlayableGraph
    {
        bool valid;
        public static PlayableGraph Create(string name) { return new PlayableGraph { valid = true }; }
        public void SetTimeUpdateMode(DirectorUpdateMode value) { }
        public void Play() { }
        public void Stop() { }
        /// <summary>
        /// Play, Stop and Evaluate do nothing in this stub, whereas in Unity they run the graph and
        /// apply its clip playables to each output's animator. SetSpeed, SetApplyFootIK and
        /// SetSourcePlayable below are likewise ignored.
        /// </summary>
        public void Evaluate(float deltaTime = 0f) { }
        public bool IsValid() { return valid; }
        public void Destroy() { valid = false; }
    }
}

namespace UnityEngine.Animations
{
    using UnityEngine.Playables;

    public struct AnimationClipPlayable
    {
        double time;
        bool valid;
        public bool IsValid() { return valid; }
        public void Destroy() { valid = false; }
        public void SetSpeed(double value) { }
        public static AnimationClipPlayable Create(PlayableGraph graph, AnimationClip clip) { return new AnimationClipPlayable { valid = true }; }
        public void SetTime(double value) { time = value; }
        public void SetApplyFootIK(bool value) { }
    }

    public struct AnimationPlayableOutput
    {
        public static AnimationPlayableOutput Create(PlayableGraph graph, string name, Animator target) { return new AnimationPlayableOutput(); }
        public void SetSourcePlayable(AnimationClipPlayable value) { }
    }
}
