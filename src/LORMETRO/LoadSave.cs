using System;

namespace LORMETRO
{
    public class LoadSave
    {
        public LoadSave()
        {
        }

        /// <summary>
        /// Metadata goes to its own "-meta" record as buffer 0, separate from the buffer list
        /// stored under the save's name.
        /// </summary>
        public void SaveFile(string name, OutputBuffer metadata, OutputBufferList list)
        {
            ExternalInterface.WriteDebug("Attempting to save game '" + name + "'");
            metadata.SaveToFile(name + "-meta", 0);
            list.WriteTo(name);
        }

        public bool SaveFileExists(string name)
        {
            return ExternalInterface.DoesSaveFileExist(name);
        }

        public bool LoadFile(string filename, OutputBufferList storage)
        {
            storage.ReadFrom(filename);
            return true;
        }

        /// <summary>
        /// Removes only buffer 0 from the meta record, then each list buffer's name and data and
        /// the count. Convert.ToInt32 returns 0 for a null count and throws on text that is not a
        /// number.
        /// </summary>
        public void DeleteSaveFile(string name)
        {
            ExternalInterface.DeleteSaveDataString(name + "-meta", "BufName0");
            ExternalInterface.DeleteSaveDataString(name + "-meta", "BufData0");

            string bufCount = ExternalInterface.LoadDataString(name, "BufCount");
            int bufNum = System.Convert.ToInt32(bufCount);
            for( int i = 0; i < bufNum; ++i)
            {
                ExternalInterface.DeleteSaveDataString(name, "BufName" + i);
                ExternalInterface.DeleteSaveDataString(name, "BufData" + i);
            }
            ExternalInterface.DeleteSaveDataString(name, "BufCount");
        }
    }
}
