using System;
using System.Linq;

namespace LORMETRO
{
    /// <summary>
    /// Frame counter driven by elapsed seconds; with a finite maxFrame it stops there and sets
    /// done, otherwise it counts forever.
    /// </summary>
    public class FrequencyTimer : TimerI
    {
        /// <summary>
        /// Left at the default of zero, so it is equal to AdvancedTimer.INF_PLAYS.
        /// </summary>
        public static int INF_PLAYS;
        /// <summary>
        /// Any maxFrame equal to this means no upper bound; SetMaxFrame keeps it as-is instead of
        /// clamping it to zero.
        /// </summary>
        public static int INF_MAX_FRAME  = -1;

        public double       elapsedTime;        // Accumulation of ALL elapsed time ever.
        public double       leftoverTime;       // The leftover elapsed time from the last frame. Never exceeds frameDuration
        public double       fps;
        public double       frameDuration;
        public int          curFrame;
        public double       curFrameF;          // A fractional versions of curFrame.
        public int          maxFrame;           // Maximum frame, or INF_MAX_FRAME for infinity
        public bool         done;               // Whether we've passed the maximum frame.

        public FrequencyTimer( double argFps, int argMaxFrame )
        {
            elapsedTime   = 0;
            leftoverTime  = 0;
            frameDuration = 0;
            curFrame      = 0;
            curFrameF     = 0;
            done          = false;
            SetFps( argFps );
            SetMaxFrame( argMaxFrame );
        }

        public void Update( double argElapsedTime )
        {
            // elapsedTime is added before the fps check, so it keeps growing while the timer is
            // paused at zero speed.
            elapsedTime  += argElapsedTime;

            if ( fps == 0 )
            {
                // Speed is 0, so just bail immediately.
                return;
            }

            // leftoverTime carries the part of a frame not yet consumed, so short updates still
            // add up to whole frames.
            leftoverTime += argElapsedTime;
            int oldFrame = curFrame;

            // The floating frame is the unclamped frame number
            curFrameF    = curFrame + (leftoverTime * fps);  
            // The actual new frame
            curFrame    += Math.Max( 0, (int) (leftoverTime * fps) );
            
            if ( maxFrame != INF_MAX_FRAME )
            {
                // We have a maximum frame, so clamp to that frame.
                done        = done || (curFrame > maxFrame);
                curFrame    = Math.Min( maxFrame, curFrame );

                // Also clamp the floating frame, with an epsilon to avoid reaching the next integer
                curFrameF   = Math.Min( GetMaxFrameF(), curFrameF ); 
            }

            // Only the frames actually advanced are subtracted, so after clamping at maxFrame the
            // leftover keeps growing past one frame.
            leftoverTime -= (curFrame - oldFrame) * frameDuration;
        }

        public void SetFps( double argFps )
        {
            // Negative speeds become zero; at zero frameDuration keeps its old value and Update
            // does nothing.
            fps = Math.Max( 0, argFps );
            if ( fps > 0 )
            {
                frameDuration = 1 / fps;
            }
        }

        public void SetFrame( int argFrame )
        {
            // Any explicit jump discards partial-frame progress.
            leftoverTime = 0;

            // A finished timer set to its current frame goes on to clear done below.
            if ( curFrame == argFrame && !done )
            {
                curFrameF = curFrame;
                return;
            }

            curFrame = Math.Max( 0, argFrame );

            if ( maxFrame != INF_MAX_FRAME )
            {
                curFrame    = Math.Min( maxFrame, curFrame );
                // done follows the requested frame, before clamping; asking for maxFrame itself
                // leaves done false.
                done        = argFrame > maxFrame;
            }

            curFrameF        = curFrame;
        }

        public void SetFrameF( double argFrame )
        {
            // Set the integer frame, for the leftover calculation.
            SetFrame( (int)Math.Floor( argFrame ) );

            curFrameF        = Math.Max( argFrame, 0 );
            if ( maxFrame != INF_MAX_FRAME )
            {
                // Clamp to the end.
                curFrameF    = Math.Min( GetMaxFrameF(), curFrameF );
            }

            if ( fps == 0 )
            {
                return;
            }

            // Turns the fractional frame back into time. Example: frame 3.4 at 10 fps gives 0.04 s
            // leftover.
            leftoverTime = (curFrameF - Math.Floor(curFrameF)) * frameDuration;
        }

        //
        // Lua.TimerI interface:
        //
        public int GetFrame()
        {
            return curFrame;
        }

        public double GetFrameF()
        {
            return curFrameF;
        }

        public int GetMaxFrame()
        {
            return maxFrame;
        }

        public double GetElapsedTime()
        {
            return elapsedTime;
        }

        public double GetFps()
        {
            return fps;
        }

        public bool GetDone()
        {
            return done;
        }

        public double GetDuration()
        {
            // A paused timer reports zero duration.
            if ( fps == 0 )
            {
                return 0;
            }
            return GetFrames() * frameDuration;
        }

        public int GetFrames()
        {
            // An endless timer has no frame count, so zero is returned.
            if ( maxFrame == INF_MAX_FRAME )
            {
                return 0;
            }
            // Frames run from 0 to maxFrame inclusive, so the count is one more than maxFrame.
            return maxFrame + 1;
        }

        public void Reset()
        {
            Reset( maxFrame );
        }

        public void Reset( int argMaxFrame )
        {
            SetMaxFrame( argMaxFrame );
            leftoverTime    = 0;
            curFrame        = 0;
            curFrameF       = 0;
            elapsedTime     = 0;
            done            = false;
        }

        private void SetMaxFrame( int argMaxFrame )
        {
            if ( argMaxFrame == INF_MAX_FRAME )
            {
                maxFrame = INF_MAX_FRAME;
            }
            else
            {
                maxFrame = Math.Max( 0, argMaxFrame );
            }
        }

        private double GetMaxFrameF()
        {
            // Stays just below maxFrame + 1, so flooring the fractional frame never gives a frame
            // past the last.
            return maxFrame + 1 - 0.00001;
        }
    }

}
