// Stand-in for Unity's AudioClip and AudioSource: no sound is made; a source only keeps time, so a clip
// that does not loop stops playing once its length has passed (by Time.time).
using System;
using System.IO;
using System.Text;

namespace UnityEngine
{
    public class AudioClip : Object
    {
        public float length { get; internal set; }

        // Length in seconds from the .wav header: data bytes / bytes per second.
        internal static AudioClip FromWav(string file)
        {
            AudioClip clip = new AudioClip();
            using (BinaryReader r = new BinaryReader(File.OpenRead(file)))
            {
                Stream s = r.BaseStream;
                if (s.Length < 12 || Encoding.ASCII.GetString(r.ReadBytes(4)) != "RIFF") return clip;
                r.ReadInt32();
                if (Encoding.ASCII.GetString(r.ReadBytes(4)) != "WAVE") return clip;
                int byteRate = 0;
                while (s.Position + 8 <= s.Length)
                {
                    string id = Encoding.ASCII.GetString(r.ReadBytes(4));
                    long size = r.ReadUInt32(), start = s.Position;
                    if (id == "fmt " && size >= 12)
                    {
                        r.ReadInt64();
                        byteRate = r.ReadInt32();
                    }
                    else if (id == "data")
                    {
                        if (byteRate > 0) clip.length = Math.Min(size, s.Length - start) / (float)byteRate;
                        break;
                    }
                    s.Position = start + size + (size & 1);
                }
            }
            return clip;
        }
    }

    public class AudioSource : Component
    {
        private bool playing, paused;
        private float start, pausedAt, oneShotUntil;

        public AudioClip clip { get; set; }
        public bool loop { get; set; }
        public float pan { get; set; }
        public float volume { get; set; } = 1f;
        public bool playOnAwake { get; set; } = true;

        // False while paused, as in Unity.
        public bool isPlaying
        {
            get
            {
                if (paused) return false;
                if (playing && (clip == null || (!loop && Time.time - start >= clip.length))) playing = false;
                return playing || Time.time < oneShotUntil;
            }
        }

        // After Pause, Play goes on from where it was.
        public void Play()
        {
            if (paused)
            {
                float d = Time.time - pausedAt;
                start += d;
                oneShotUntil += d;
                paused = false;
                if (playing) return;
            }
            start = Time.time;
            playing = clip != null;
        }

        public void Pause()
        {
            if (paused) return;
            paused = true;
            pausedAt = Time.time;
        }

        public void Stop()
        {
            playing = paused = false;
            oneShotUntil = 0f;
        }

        // Plays over whatever is playing and ignores loop.
        public void PlayOneShot(AudioClip clip)
        {
            oneShotUntil = Math.Max(oneShotUntil, Time.time + clip.length);
        }
    }
}
