// Stand-in for Unity.Collections: allocator labels (buffers here are managed arrays).
namespace Unity.Collections;

public enum Allocator { Temp = 2, Persistent = 4 }
