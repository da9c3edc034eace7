// Stand-in for Steamworks.SteamRemoteStorage, Steam's cloud storage: FileWrite keeps each file under the game's data
// folder (Application.persistentDataPath/steamcloud/<name>) instead of in Steam Cloud.
using System.IO;
using UnityEngine;

namespace Steamworks
{
    public static class SteamRemoteStorage
    {
        // Writes the first cubData bytes of pvData as the file pchFile ("worlds/<world>/<file>"), replacing it.
        public static bool FileWrite(string pchFile, byte[] pvData, int cubData)
        {
            string path = Path.Combine(Application.persistentDataPath, "steamcloud", pchFile);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (FileStream file = File.Create(path))
            {
                file.Write(pvData, 0, cubData);
            }
            return true;
        }
    }
}
