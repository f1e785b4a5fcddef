/*
 * Answers archive and file queries with fixed values and no disk access. Path and reader lookups
 * return null, the checks return false, the current time is the default DateTime, and extraction
 * returns an empty array, so a caller sees no data from any of these calls.
 */
using System;
using System.IO;

namespace LORMETRO
{
    public class Cif {

        public string GetPath()
        {
            return null;
        }

        public string GetTouchPath()
        {
            return null;
        }
        public DateTime GetCurrentTime()
        {
            return new DateTime();
        }

        public void Init()
        {
        }

        public void Refresh()
        {
        }

        public bool NeedsRefresh()
        {
            return false;
        }

        bool  Exists( string argFile )
        {
            return false;
        }

        /// <summary>
        /// dataSize is set to 0, which matches the length of the returned array, and the tree, file
        /// and header arguments are not read.
        /// </summary>
        public byte[] ExtractFile( string argTree, string argFile, out int dataSize, ChunkHeader header )
        {
            dataSize = 0;
            return new byte[0];
        }

        public BinaryReader GetOverrideFile(string fileName)
        {
            return null;
        }
        public BinaryReader GetRegularFile( string fileName )
        {
            return null;
        }

        public bool ValidateFileHeader(BinaryReader file)
        {
            return false;
        }

        #region public class ChunkHeader

        public class ChunkHeader
        {

            long cifType;
            long imgWidth = 0;
            long imgHeight = 0;
            long imgAlpha = 0;
            long byteSize = 0;
        }

        #endregion

    }

}
