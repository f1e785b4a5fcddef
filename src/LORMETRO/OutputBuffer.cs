/*
 * Stores values as strings in write order so they can be read back in the same order. Write
 * appends text, and the GetNext methods read from an index that InitIterator rewinds to zero; each
 * returns 0, false, null or 0.0f once past the end. SaveToFile joins every entry with the
 * separator token and saves the name and data under keys numbered by index. DeserializeFromString
 * splits such text back into entries.
 */
using System;
using System.Collections.Generic;

namespace LORMETRO
{
    public class OutputBuffer
    {
        /// <summary>
        /// Appended after every entry, including the last. The reader splits on it, so a written
        /// value must not contain it.
        /// </summary>
        static string SEPARATION_TOKEN = "$`$";

        List<string> data;
        int internalIndex;
        string name = string.Empty;

        public OutputBuffer(string name)
        {
            this.name = name;
            data = new List<string>();
            internalIndex = 0;
        }

        #region Serialization IO
        public void InitIterator()
        {
            internalIndex = 0;
        }

        public void Write(int i)        
        {
            data.Add(i.ToString());
        }
        
        public void Write(bool b)       {
            // bool.ToString gives "True" or "False", which Convert.ToBoolean parses back.
            data.Add(b.ToString());
        }

        public void Write(float f)      
        {
            // Invariant, so a reader with another decimal separator parses it alike.
            data.Add(f.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
        
        public void Write(string s)     {
            data.Add(s.ToString());
        }
        

        public int GetNextInt()         { 
            if (internalIndex >= data.Count) 
                return 0;
            // Reads must follow the write order and types; for example, reading an entry written
            // as "True" here makes Convert.ToInt32 throw.
            return Convert.ToInt32(data[internalIndex++]); 
        }
        
        public bool GetNextBool()       { 
            if (internalIndex >= data.Count) 
                return false;
            return Convert.ToBoolean(data[internalIndex++]); 
        }
        
        public string GetNextString()    { 
            if (internalIndex >= data.Count) 
                return null;
            return data[internalIndex++];
        }

        public float GetNextFloat()     { 
            if (internalIndex >= data.Count) 
                return 0.0f;
            return Convert.ToSingle(data[internalIndex++], System.Globalization.CultureInfo.InvariantCulture); 
        }

        #endregion

        #region Serialization Loading/Saving

        /// <summary>
        /// For the entries "1" and "a" this gives "1$`$a$`$".
        /// </summary>
        string _SerializeAll()
        {
            string outString = string.Empty;
            foreach( string s in data)
            {
                outString += s;
                outString += SEPARATION_TOKEN;
            }
            return outString;
        }


        /// <summary>
        /// Text after the last token is dropped, so "1$`$a" yields only "1". internalIndex is not
        /// reset here, so call InitIterator before reading.
        /// </summary>
        public void DeserializeFromString( string inString)
        {
            data = new List<string>();

            bool done = false;
            do
            {
                int loc = inString.IndexOf(SEPARATION_TOKEN);
                if ( loc != -1 )
                {
                    string thisChunk = inString.Substring(0,loc);
                    data.Add(thisChunk);
                    inString = inString.Substring(loc + SEPARATION_TOKEN.Length);
                    done = false;
                }
                else
                {
                    done = true;
                }
            
            }while(!done);
        }

        public void SaveToFile( string file, int index)
        {
            ExternalInterface.SaveDataString(file, "BufName" + index, name);
            ExternalInterface.SaveDataString(file, "BufData" + index, _SerializeAll());
        }
        #endregion
    }
}
