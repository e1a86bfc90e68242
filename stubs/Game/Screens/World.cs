/* Stand-in for the game's World (a saved world as the main menu lists it): its name and uid. The worlds made so far
 * are kept until EngineLoop.Reset (one Boot); a world's uid is a stable 64-bit hash of its name. */
using System.Collections.Generic;
using UnityEngine;

public partial class World
{
    public string m_name = "";
    public long m_uid;

    private static readonly List<World> s_worlds = new List<World>();

    static World()
    {
        EngineLoop.OnReset += () => s_worlds.Clear();
    }

    public World(string name, long uid)
    {
        m_name = name;
        m_uid = uid;
    }

    /// <summary>The saved worlds, in the order they were made.</summary>
    public static List<World> GetWorldList() => new List<World>(s_worlds);

    /// <summary>The world named <paramref name="name"/>, made (and kept) if it doesn't exist yet.</summary>
    public static World GetCreateWorld(string name)
    {
        foreach (var world in s_worlds)
            if (world.m_name == name) return world;
        var made = new World(name, Uid(name));
        s_worlds.Add(made);
        return made;
    }

    private static long Uid(string name)
    {
        ulong hash = 14695981039346656037UL;
        foreach (char c in name)
        {
            hash ^= c;
            hash *= 1099511628211UL;
        }
        long uid = (long)(hash & long.MaxValue);
        return uid != 0 ? uid : 1;
    }
}
