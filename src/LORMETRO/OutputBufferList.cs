/*
 * Holds named OutputBuffers keyed by their AcroToUpper form, and writes or reads the whole set
 * through ExternalInterface save strings. Add, Remove and FreeBuffers mark the set as changed, and
 * ReadFrom clears that mark after loading. NeedsToSave and ResetNeedsToSave let the caller decide
 * when to write.
 */
using System;
using System.Collections.Generic;

namespace LORMETRO
{
    public class OutputBufferList
    {
        private Dictionary<string, OutputBuffer> buffers;
        bool hasUpdate;

        public OutputBufferList()
        {
            buffers = new Dictionary<string, OutputBuffer>();
            hasUpdate = false;
        }

        public void FreeBuffers()
        {
            buffers = new Dictionary<string, OutputBuffer>();

            hasUpdate = true;
        }

        public void Add(OutputBuffer output, string key)
        {
            // A null buffer means delete: Add(null, key) removes the key and still marks the set
            // as changed.
            if (output == null)
            {
                Remove(key);

                return;
            }

            string upperKey = key.AcroToUpper();

            if (buffers.ContainsKey(upperKey))
                this.buffers[upperKey] = output;
            else
                this.buffers.Add(upperKey, output);

            hasUpdate = true;
        }

        public OutputBuffer Find(string key)
        {
            string upperKey = key.AcroToUpper();
            if (this.buffers.ContainsKey(upperKey))
            {
                return this.buffers[upperKey];
            }
            return null;
        }

        public List<string> FindKeysWithSuffix(string suffix)
        {
            var suffixUpper = suffix.AcroToUpper();

            List<string> matches = new List<string>();

            var sLen = suffix.Length;
            foreach (var key in this.buffers.Keys)
            {
                var kLen = key.Length;
                // Keys shorter than the suffix are skipped, which also keeps Substring in range.
                if (sLen > kLen) continue;

                // Stored keys are already in AcroToUpper form, and the matches are returned in
                // that form.
                if (key.Substring(kLen - sLen, sLen).AcroToUpper() == suffixUpper)
                {
                    matches.Add(key);
                }
            }

            return matches;
        }

        public void Remove(string key)
        {
            string upperKey = key.AcroToUpper();
            this.buffers.Remove(upperKey);
            hasUpdate = true;
        }

        public bool WriteTo(string file)
        {
            int count = this.buffers.Count;
            // The count is written first. ReadFrom reads "BufCount" and then indices 0 to count-1,
            // and buffers are numbered here in dictionary order.
            ExternalInterface.SaveDataString(file, "BufCount", count.ToString());
            int i = 0;
            foreach (var kvp in this.buffers)
            {
                kvp.Value.SaveToFile(file, i);
                i++;
            }

            return true;
        }//WriteTo

        public bool ReadFrom(string file)
        {

            this.FreeBuffers();

            string bufCount = ExternalInterface.LoadDataString(file, "BufCount");
            // Convert.ToInt32 gives 0 for a missing (null) count, so nothing is loaded; text that
            // is not a number throws.
            int count = System.Convert.ToInt32(bufCount);
            for (int i = 0; i < count; ++i)
            {
                string bufName = ExternalInterface.LoadDataString(file, "BufName" + i);
                var buffer = new OutputBuffer(bufName);

                string bufData = ExternalInterface.LoadDataString(file, "BufData" + i);
                buffer.DeserializeFromString(bufData);
                // Dictionary.Add throws if two saved names share an AcroToUpper form.
                this.buffers.Add(bufName.AcroToUpper(), buffer);
            }

            // Clears the mark set by FreeBuffers, because the loaded data matches what is saved.
            // The method returns false in every case.
            hasUpdate = false;

            return false;
        }//ReadFrom

        public bool NeedsToSave()
        {
            return hasUpdate;
        }

        public void ResetNeedsToSave()
        {
            hasUpdate = false;
        }
    }
}
