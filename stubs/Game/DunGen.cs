// Stand-in for the DunGen interior generator used by the host game: flows, the runtime generator and generated dungeons.
using UnityEngine;

namespace DunGen.Graph
{
    public class DungeonFlow : ScriptableObject { }
}

namespace DunGen
{
    public class Dungeon : MonoBehaviour
    {
        public Graph.DungeonFlow DungeonFlow;
    }

    public class DungeonGenerator
    {
        public Graph.DungeonFlow DungeonFlow;
        public int Seed;
        public Dungeon CurrentDungeon;
    }

    // Generates the chosen flow as a dungeon root (placeholder geometry is scene input) at this object's position.
    public class RuntimeDungeon : MonoBehaviour
    {
        public DungeonGenerator Generator = new DungeonGenerator();

        public void Generate()
        {
            Clear();
            if (Generator.DungeonFlow == null) return;
            var root = new GameObject(Generator.DungeonFlow.name + " dungeon");
            root.transform.position = transform.position;
            Generator.CurrentDungeon = root.AddComponent<Dungeon>();
            Generator.CurrentDungeon.DungeonFlow = Generator.DungeonFlow;
        }

        // Removes the current dungeon.
        public void Clear()
        {
            if (Generator.CurrentDungeon != null) Destroy(Generator.CurrentDungeon.gameObject);
            Generator.CurrentDungeon = null;
        }
    }
}
