// Stand-in for the Unity engine (UnityEngine): audio sources and clips, particle systems, animators; plain state holders.
using System;
using System.Collections.Generic;

namespace UnityEngine;

public enum AudioRolloffMode { Linear }

public sealed class AudioClip : Object
{
    AudioClip() { }
    public int samples { get; private set; }
    public int channels { get; private set; } = 1;
    public int frequency { get; private set; } = 44100;
    public float length => frequency > 0 && channels > 0 ? (float)samples / frequency : 0;
    /// <summary>
    /// The stream argument is ignored here, while Unity makes a streamed clip when it is true.
    /// </summary>
    public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
        new() { m_Name = name, samples = lengthSamples, channels = channels, frequency = frequency };
    /// <summary>
    /// SetData stores no samples and always returns true; Unity copies the data into the clip.
    /// </summary>
    public bool SetData(float[] data, int offsetSamples) => true;
}

public class AudioSource : Behaviour
{
    public AudioClip clip { get; set; }
    public float volume { get; set; } = 1;
    public bool loop { get; set; }
    public bool playOnAwake { get; set; } = true;
    public float spatialBlend { get; set; }
    public float minDistance { get; set; } = 1;
    public float maxDistance { get; set; } = 500;
    public AudioRolloffMode rolloffMode { get; set; }
    public float time { get; set; }
    public bool isPlaying { get; private set; }
    // Stand-in only: the last clip given to PlayOneShot, its volume scale, and how many one-shots were played.
    public AudioClip LastOneShot;
    public float LastOneShotVolume;
    public int OneShots;
    void OnEnable() { if (playOnAwake && clip != null) Play(); }
    void OnDisable() => isPlaying = false;
    /// <summary>
    /// time never advances here, so isPlaying stays true until Stop or disable; in Unity it turns
    /// false when a clip that does not loop ends.
    /// </summary>
    public void Play() { isPlaying = clip != null && isActiveAndEnabled; time = 0; }
    public void Stop() { isPlaying = false; time = 0; }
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

public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
public enum ParticleSystemCurveMode { Constant, TwoConstants }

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
    public struct EmitParams
    {
        public Vector3 position, velocity;
        public float startSize;
    }
    public struct MainModule
    {
        readonly ParticleSystem s;
        internal MainModule(ParticleSystem s) { this.s = s; }
        public MinMaxCurve startSize { get => s.startSize; set => s.startSize = value; }
    }
    public struct EmissionModule
    {
        readonly ParticleSystem s;
        internal EmissionModule(ParticleSystem s) { this.s = s; }
        public MinMaxCurve rateOverTime { get => s.rateOverTime; set => s.rateOverTime = value; }
    }
    public struct NoiseModule
    {
        readonly ParticleSystem s;
        internal NoiseModule(ParticleSystem s) { this.s = s; }
        public MinMaxCurve strength { get => s.noiseStrength; set => s.noiseStrength = value; }
    }

    bool playOnAwake = true;
    int maxParticles = 1000;
    MinMaxCurve startSize = 1, rateOverTime = 10, noiseStrength = 1;
    bool playing, paused;
    int count;

    public MainModule main => new(this);
    public EmissionModule emission => new(this);
    public NoiseModule noise => new(this);
    public bool isPlaying => playing && !paused;
    public int particleCount => count;
    void OnEnable() { if (playOnAwake) playing = true; }
    IEnumerable<ParticleSystem> Systems(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };
    public void Play(bool withChildren = true) { foreach (var s in Systems(withChildren)) { s.playing = true; s.paused = false; } }
    public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
    {
        foreach (var s in Systems(withChildren)) { s.playing = s.paused = false; if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) s.count = 0; }
    }
    public void Clear(bool withChildren = true) { foreach (var s in Systems(withChildren)) s.count = 0; }
    public void Emit(int count) => this.count = Math.Min(maxParticles, this.count + Math.Max(0, count));
    /// <summary>
    /// The EmitParams are ignored and only the count is used; Unity uses them to set the emitted
    /// particles' position, velocity and size.
    /// </summary>
    public void Emit(EmitParams emitParams, int count) => Emit(count);
}

/// <summary>
/// Animator has no members here; Unity's drives animation through controllers and parameters.
/// </summary>
public class Animator : Behaviour { }
