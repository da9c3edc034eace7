// Stand-in for IMonoUpdater, a type of the game: marks components the game updates from its own lists.
public interface IMonoUpdater
{
}
