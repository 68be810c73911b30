// Stand-in for the Unity engine (UnityEngine.Audio): the namespace holds the mixer group type; 005 imports it.
namespace UnityEngine.Audio;

public class AudioMixerGroup : Object { }
