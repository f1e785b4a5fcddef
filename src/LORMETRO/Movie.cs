/*
 * Wraps one graphics id from ExternalInterface as a movie. The constructor creates the graphic and
 * reads its length, SetRects and SetZ store its placement and depth, and Render draws it at that
 * depth. GotoAndShowNode swaps a new file in under the same object. Pause, Unpause and Remove
 * always act on the current id.
 */
using System;
using KeraLua;

namespace LORMETRO
{
    public class Movie
    {
        public string filename;
        private string id;
        private bool m_paused;
        private int frameCount;
        private float z;
        private int curFrame;           // The frame last shown; a new movie starts on frame 0.
        private NancyRect src;
        private NancyRect dest;

        public Movie(string filename, bool loop)
        {
            this.filename = filename;
            id = ExternalInterface.CreateGraphics(filename, System.String.Empty, 0, 0, loop);
            frameCount = ExternalInterface.GetMovieLength(id);
            // -1 marks that no depth offset has been taken yet; SetZ assigns one on its first
            // call.
            m_tieBreaker = -1;
            shouldLoop = loop;
        }
        /// <summary>
        /// Shared by every Movie. Each movie's first SetZ takes the current value and raises it by
        /// 0.1, so the first movie gets 0, the second 0.1, and so on.
        /// </summary>
        private static float s_tieBreaker = 0;
        private float m_tieBreaker;
        public void SetZ( float z ) {
            if (m_tieBreaker < 0) {
                m_tieBreaker = s_tieBreaker;
                s_tieBreaker += 0.1f;
            }
            
            // Subtracting the offset keeps movies given the same z apart: SetZ(5) gives 5 for the
            // first movie and 4.9 for the second.
            this.z = z - m_tieBreaker;
        }

        public int GetFirstFrame()
        {
            return 0;
        }

        public int GetLastFrame()
        {
            // A movie with no frames gives -1.
            return frameCount - 1;
        }

        public int GetNumFrames()
        {
            return frameCount;
        }

        public void SetRects(NancyRect source, NancyRect destination)
        {
            src = source;
            dest = destination;
        }

        public NancyRect GetSrc()
        {
            return src;
        }

        public NancyRect GetDest()
        {
            return dest;
        }

        /// <summary>
        /// Returns the file name, not the graphics id held in id.
        /// </summary>
        public string GetID()
        {
            return filename;
        }
        public void Render(NancyColor color, NancyTRS transform, bool isUI = false)
        {
            if(id != null)
            {
                // Draws at the depth computed by SetZ, and still loops if the movie was created
                // looping.
                ExternalInterface.RenderGraphics(id, color, transform, z, 0, 0, new NancyRect(0,0,0,0), shouldLoop, isUI, true, false);
            }
        }

        private bool shouldLoop;

        public void SetVolume(double v)
        {
        }

        public int GetCurFrame()
        {
            return curFrame;
        }

        /// <summary>
        /// Only frame 0 does anything, and it restarts the movie; any other frame number is
        /// only recorded as the frame shown.
        /// </summary>
        public void GotoAndShow(int frame)
        {
            if( frame == 0)
            {
                ExternalInterface.RestartMovie(id);
            }
            curFrame = frame;
        }

        /// <summary>
        /// Replaces the movie in place with a new non-looping graphic. The previous id is
        /// removed, and the depth offset is cleared so the next SetZ takes a new one.
        /// </summary>
        public void GotoAndShowNode(int frame, string filename)
        {
            ExternalInterface.RemoveGraphics(id, 0, 0);
            shouldLoop = false;
            this.filename = filename;
            id = ExternalInterface.CreateGraphics(filename, System.String.Empty, 0, 0, false);
            frameCount = ExternalInterface.GetMovieLength(id);
            m_tieBreaker = -1;
        }

        public void Pause()
        {
            // Asks for a pause only while the movie is playing, but sets the flag either way, so
            // Unpause will later call UnpauseMovie.
            if( ExternalInterface.IsMoviePlaying(id))
            {
                ExternalInterface.PauseMovie(id);
            }
            m_paused = true;
        }

        public void Unpause()
        {
            if( m_paused)
            {
                ExternalInterface.UnpauseMovie(id);
            }
        }

        public void Remove()
        {
            ExternalInterface.RemoveGraphics(id, 0, 0);
        }
    }
}
