// Stand-in for World, a type of the game: a world's name, seed and where its save files lie.
using System.Collections.Generic;
using System.IO;

public partial class World
{
    public enum FileSource
    {
        Local,
        Cloud
    }

    public string m_name;
    public string m_seedName;
    public int m_seed;
    public FileSource m_fileSource = FileSource.Local;
    // The game's own folder for worlds kept on this machine.
    public string m_pathPrefix = Path.Combine(UnityEngine.Application.persistentDataPath, "worlds_local");

    public World(string name, string seedName = "")
    {
        m_name = name;
        m_seedName = string.IsNullOrEmpty(seedName) ? name : seedName;
        m_seed = m_seedName.GetStableHashCode();
    }

    public List<string> GetSavePaths() => new List<string>
    {
        Path.Combine(m_pathPrefix, m_name + ".db"),
        Path.Combine(m_pathPrefix, m_name + ".fwl")
    };
}
