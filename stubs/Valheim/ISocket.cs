// Stand-in for ISocket, a type of the game: a peer's connection (the stand-in has no remote peers).
public interface ISocket
{
    string GetHostName();
    int GetSendQueueSize();
    void GetConnectionQuality(out float localQuality, out float remoteQuality, out int ping, out float outByteSec, out float inByteSec);
}
