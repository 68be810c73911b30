// Stand-in for the Unity engine (UnityEngine): audio sources and clips, particle systems, animators; plain state holders.
using System;
using System.Collections.Generic;
using UnityEngine.Audio;

namespace UnityEngine;

public enum AudioRolloffMode { Logarithmic, Linear, Custom }

public sealed class AudioClip : Object
{
    AudioClip() { }
    public int samples { get; private set; }
    public int channels { get; private set; } = 1;
    public int frequency { get; private set; } = 44100;
    public float length => frequency > 0 && channels > 0 ? (float)samples / frequency : 0;
    public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
        new() { m_Name = name, samples = lengthSamples, channels = channels, frequency = frequency };
    public bool SetData(float[] data, int offsetSamples) => true;
}

public class AudioSource : Behaviour
{
    public AudioClip clip { get; set; }
    public float volume { get; set; } = 1;
    public float pitch { get; set; } = 1;
    public bool loop { get; set; }
    public bool mute { get; set; }
    public bool playOnAwake { get; set; } = true;
    public float spatialBlend { get; set; }
    public float minDistance { get; set; } = 1;
    public float maxDistance { get; set; } = 500;
    public AudioRolloffMode rolloffMode { get; set; }
    public AudioMixerGroup outputAudioMixerGroup { get; set; }
    public float time { get; set; }
    public bool isPlaying { get; private set; }
    // Stand-in only: the last clip given to PlayOneShot, its volume scale, and how many one-shots were played.
    public AudioClip LastOneShot;
    public float LastOneShotVolume;
    public int OneShots;
    void OnEnable() { if (playOnAwake && clip != null) Play(); }
    void OnDisable() => isPlaying = false;
    public void Play() { isPlaying = clip != null && isActiveAndEnabled; time = 0; }
    public void Stop() { isPlaying = false; time = 0; }
    public void Pause() => isPlaying = false;
    public void PlayOneShot(AudioClip clip, float volumeScale = 1f) { if (clip == null) return; LastOneShot = clip; LastOneShotVolume = volumeScale; OneShots++; }
    // Like Unity: a temporary "One shot audio" object that is destroyed after the clip.
    public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume = 1f)
    {
        if (clip == null) return;
        var g = new GameObject("One shot audio");
        g.transform.position = position;
        var s = g.AddComponent<AudioSource>();
        s.clip = clip; s.volume = volume; s.spatialBlend = 1;
        s.Play();
        Destroy(g, clip.length * Math.Max(Time.timeScale, 0.01f));
    }
}

public sealed class AudioListener : Behaviour
{
    public static float volume { get; set; } = 1;
    public static bool pause { get; set; }
}

public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
public enum ParticleSystemSimulationSpace { Local, World, Custom }
public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }

// Modules are views that read and write the system's own state, like Unity's. Particles are only counted.
public sealed class ParticleSystem : Component
{
    [Serializable]
    public struct MinMaxCurve
    {
        public ParticleSystemCurveMode mode;
        public float constantMin, constantMax;
        public MinMaxCurve(float constant) { mode = ParticleSystemCurveMode.Constant; constantMin = constantMax = constant; }
        public MinMaxCurve(float min, float max) { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; }
        public float constant { get => constantMax; set => constantMin = constantMax = value; }
        public static implicit operator MinMaxCurve(float constant) => new(constant);
    }
    [Serializable]
    public struct MinMaxGradient
    {
        public Color color;
        public MinMaxGradient(Color color) { this.color = color; }
        public static implicit operator MinMaxGradient(Color color) => new(color);
    }
    public struct EmitParams
    {
        public Vector3 position, velocity;
        public float startSize, startLifetime;
        public Color32 startColor;
    }
    public struct MainModule
    {
        readonly ParticleSystem s;
        internal MainModule(ParticleSystem s) { this.s = s; }
        public float duration { get => s.duration; set => s.duration = value; }
        public bool loop { get => s.looping; set => s.looping = value; }
        public bool playOnAwake { get => s.playOnAwake; set => s.playOnAwake = value; }
        public MinMaxCurve startLifetime { get => s.startLifetime; set => s.startLifetime = value; }
        public MinMaxCurve startSpeed { get => s.startSpeed; set => s.startSpeed = value; }
        public MinMaxCurve startSize { get => s.startSize; set => s.startSize = value; }
        public MinMaxGradient startColor { get => s.startColor; set => s.startColor = value; }
        public MinMaxCurve gravityModifier { get => s.gravityModifier; set => s.gravityModifier = value; }
        public ParticleSystemSimulationSpace simulationSpace { get => s.simulationSpace; set => s.simulationSpace = value; }
        public int maxParticles { get => s.maxParticles; set => s.maxParticles = value; }
    }
    public struct EmissionModule
    {
        readonly ParticleSystem s;
        internal EmissionModule(ParticleSystem s) { this.s = s; }
        public bool enabled { get => s.emissionEnabled; set => s.emissionEnabled = value; }
        public MinMaxCurve rateOverTime { get => s.rateOverTime; set => s.rateOverTime = value; }
        public float rateOverTimeMultiplier { get => s.rateOverTime.constantMax; set => s.rateOverTime = value; }
    }
    public struct ShapeModule
    {
        readonly ParticleSystem s;
        internal ShapeModule(ParticleSystem s) { this.s = s; }
        public bool enabled { get => s.shapeEnabled; set => s.shapeEnabled = value; }
        public float radius { get => s.shapeRadius; set => s.shapeRadius = value; }
        public Vector3 scale { get => s.shapeScale; set => s.shapeScale = value; }
    }
    public struct NoiseModule
    {
        readonly ParticleSystem s;
        internal NoiseModule(ParticleSystem s) { this.s = s; }
        public bool enabled { get => s.noiseEnabled; set => s.noiseEnabled = value; }
        public MinMaxCurve strength { get => s.noiseStrength; set => s.noiseStrength = value; }
    }

    float duration = 5, shapeRadius = 1;
    bool looping = true, playOnAwake = true, emissionEnabled = true, shapeEnabled = true, noiseEnabled;
    int maxParticles = 1000;
    MinMaxCurve startLifetime = 5, startSpeed = 5, startSize = 1, gravityModifier = 0, rateOverTime = 10, noiseStrength = 1;
    MinMaxGradient startColor = Color.white;
    ParticleSystemSimulationSpace simulationSpace;
    Vector3 shapeScale = Vector3.one;
    bool playing, paused;
    int count;

    public MainModule main => new(this);
    public EmissionModule emission => new(this);
    public ShapeModule shape => new(this);
    public NoiseModule noise => new(this);
    public bool isPlaying => playing && !paused;
    public bool isPaused => paused;
    public bool isStopped => !playing && count == 0;
    public bool isEmitting => playing && !paused;
    public int particleCount => count;
    void OnEnable() { if (playOnAwake) playing = true; }
    IEnumerable<ParticleSystem> Systems(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };
    public void Play(bool withChildren = true) { foreach (var s in Systems(withChildren)) { s.playing = true; s.paused = false; } }
    public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
    {
        foreach (var s in Systems(withChildren)) { s.playing = s.paused = false; if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) s.count = 0; }
    }
    public void Pause(bool withChildren = true) { foreach (var s in Systems(withChildren)) s.paused = true; }
    public void Clear(bool withChildren = true) { foreach (var s in Systems(withChildren)) s.count = 0; }
    public void Emit(int count) => this.count = Math.Min(maxParticles, this.count + Math.Max(0, count));
    public void Emit(EmitParams emitParams, int count) => Emit(count);
}
public class ParticleSystemRenderer : Renderer { }

public class RuntimeAnimatorController : Object { }
// Parameters are kept and read back; Play records nothing else.
public class Animator : Behaviour
{
    readonly Dictionary<int, object> parameters = new();
    public RuntimeAnimatorController runtimeAnimatorController { get; set; }
    public float speed { get; set; } = 1;
    public bool applyRootMotion { get; set; }
    public static int StringToHash(string name) { unchecked { int h = 17; foreach (char c in name ?? "") h = h * 31 + c; return h; } }
    T Get<T>(string name) => parameters.TryGetValue(StringToHash(name), out var v) && v is T t ? t : default;
    public void SetTrigger(string name) => parameters[StringToHash(name)] = true;
    public void ResetTrigger(string name) => parameters[StringToHash(name)] = false;
    public void SetBool(string name, bool value) => parameters[StringToHash(name)] = value;
    public bool GetBool(string name) => Get<bool>(name);
    public void SetFloat(string name, float value) => parameters[StringToHash(name)] = value;
    public float GetFloat(string name) => Get<float>(name);
    public void SetInteger(string name, int value) => parameters[StringToHash(name)] = value;
    public int GetInteger(string name) => Get<int>(name);
    public void Play(string stateName, int layer = -1, float normalizedTime = 0) { }
}
