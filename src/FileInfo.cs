/*
 * Holds a file's parent item ID, name, ID and status, and writes or reads them in that order with
 * binary streams. Reading also tries to open the file named by id under the app data folder and
 * leaves file unchanged if that fails.
 */
using System.IO;

namespace garteBex
{
    public class FileInfo
    {
        public string parentItemID;
        public string name;
        public string id;
        public FileInfoStatus status;
        public FileStream file = null;

        public FileInfo(string m_parentItemID)
        {
            parentItemID = m_parentItemID;
        }

        public void SerializeSave(BinaryWriter writer, int version)
        {
            writer.Write(parentItemID);
            writer.Write(name);
            writer.Write(id);
            writer.Write((int)status);
        }

        public void SerializeRead(BinaryReader reader, int version)
        {
            parentItemID = reader.ReadString();
            name = reader.ReadString();
            id = reader.ReadString();
            status = (FileInfoStatus)reader.ReadInt32();
            try { file = File.OpenRead(Path.GetFullPath(Path.Combine(App.appDataFolder, id))); }
            catch { };
        }

    }

}
