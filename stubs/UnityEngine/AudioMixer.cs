// Stand-in for the Unity engine (UnityEngine.Audio): mixers and mixer groups holding their values.
using System;
using System.Collections.Generic;

namespace UnityEngine.Audio;

public class AudioMixer : Object
{
    readonly Dictionary<string, float> values = new();
    public AudioMixerGroup outputAudioMixerGroup { get; set; }
    public bool SetFloat(string name, float value) { values[name] = value; return true; }
    public bool GetFloat(string name, out float value) => values.TryGetValue(name, out value);
    public bool ClearFloat(string name) => values.Remove(name);
    public AudioMixerGroup[] FindMatchingGroups(string subPath) => Array.Empty<AudioMixerGroup>();
}
public class AudioMixerGroup : Object
{
    public AudioMixer audioMixer { get; set; }
}
