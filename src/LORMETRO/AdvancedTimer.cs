using System;
using System.Linq;

namespace LORMETRO
{
    /// <summary>
    /// Plays frames minFrame..maxFrame a set number of times, or forever, on top of a
    /// FrequencyTimer that counts from zero.
    /// </summary>
    public class AdvancedTimer : TimerI
    {
        /// <summary>
        /// Left at the default of zero, so a maxPlays of zero means endless repeats.
        /// </summary>
        public static int INF_PLAYS;
        public static int INF_MAX_FRAME  = FrequencyTimer.INF_MAX_FRAME;

        // The inner workings. Most of the code is simply translating the interface
        // between the more advanced Lua.TimerI interface to and from the more
        // simple FrequencyTimer interface.
        private FrequencyTimer  freqTimer;
        private int             minFrame;
        private int             curPlay;        // The current play, from 1 - maxPlays.
        private int             maxPlays;       // Maximum number of plays, or INF_PLAYS for infinity

        public AdvancedTimer( double argFps, int argMinFrame, int argMaxFrame, int argCurPlay, int argMaxPlays )
        {
            freqTimer = new FrequencyTimer( argFps, INF_MAX_FRAME ); // Always set the max frame of the freqTimer to infinity.
            if ( argMaxFrame != INF_MAX_FRAME )
            {
                // The inner timer counts 0..(max-min). Example: frames 5..9 give an inner maxFrame
                // of 4.
                freqTimer.Reset( Math.Max( 0, argMaxFrame - argMinFrame ) );
            }
            // A minFrame above maxFrame is lowered to maxFrame.
            SetMinFrame( argMaxFrame == INF_MAX_FRAME ? argMinFrame : Math.Min(argMaxFrame, argMinFrame) );
            SetMaxPlays( argMaxPlays );
            // Must come after SetMaxPlays, because curPlay is clamped against maxPlays.
            SetCurPlay( argCurPlay );
        }

        public void Update( double argElapsedTime )
        {
            freqTimer.Update( argElapsedTime );

            // Loops while the current play has ended and more plays remain, so on the last play of
            // a finite count the timer stays finished; an overshoot longer than a play loops again.
            while ( freqTimer.GetDone() &&
                    !((curPlay == maxPlays) && (maxPlays != INF_PLAYS)) )
            {
                // Loop the timer.
                ++curPlay;
                // Time already spent in the next play: the overshoot past the end of the last frame.
                double frameleftoverTime = freqTimer.leftoverTime - freqTimer.frameDuration;
                // Reset clears leftoverTime, so the overshoot has to be read first.
                freqTimer.Reset();
                ErrHand.ASSERT( freqTimer.GetMaxFrame() != INF_MAX_FRAME ); // This should NEVER happen. If it does, something is kahootied really bad.
                // Feeding the overshoot back in keeps the timing smooth across the loop.
                freqTimer.Update( frameleftoverTime );
            }
        }

        public void SetFps( double argFps )
        {
            freqTimer.SetFps( argFps );
        }

        public void SetFrame( int argFrame )
        {
            // Frames below minFrame are raised to minFrame; the inner timer clamps the upper end.
            int frame = Math.Max( minFrame, argFrame );

            // Keep in mind the freqTimer has a minFrame of zero and a maxFrame of (maxFrame-minFrame)
            freqTimer.SetFrame( frame - minFrame );
        }

        public void SetFrameF( double argFrame )
        {
            double frame = Math.Max( minFrame, argFrame );

            // Keep in mind the freqTimer has a minFrame of zero and a maxFrame of (maxFrame-minFrame)
            freqTimer.SetFrameF( frame - minFrame );
        }

        public void SetCurPlay( int argCurPlay )
        {
            if ( maxPlays == INF_PLAYS )
            {
                // Plays are counted from 1.
                curPlay = Math.Max( 1, argCurPlay );
            }
            else
            {
                curPlay = Math.Min( maxPlays, Math.Max(argCurPlay, 1) );
            }
        }

        //
        // Lua.TimerI interface:
        //
        public int GetFrame()
        {
            return minFrame + freqTimer.GetFrame();
        }

        public double GetFrameF()
        {
            return minFrame + freqTimer.GetFrameF();
        }

        public int GetMaxFrame()
        {
            // With an endless inner timer this is minFrame - 1.
            return minFrame + freqTimer.GetMaxFrame();
        }

        public double GetElapsedTime()
        {
            if ( curPlay == 1 )
            {
                // No looping yet, just return the raw elapsed time.
                return freqTimer.GetElapsedTime();
            }
            else
            {
                ErrHand.ASSERT( freqTimer.GetDuration() > 0 ); // If this is zero, that's really weird.
                                                        // It means we've:
                                                        // 1) Looped
                                                        // 2) curFrame, maxFrame, and minFrame are all 0.
            }
            // Time of the finished plays plus the time in the current one, since Reset cleared the
            // inner elapsed time at each loop.
            return freqTimer.GetElapsedTime() + ((curPlay - 1) * freqTimer.GetDuration());
        }

        public double GetFps()
        {
            return freqTimer.GetFps();
        }

        public bool GetDone()
        {
            // Never true for endless plays.
            return freqTimer.GetDone() && (curPlay == maxPlays) && (maxPlays != INF_PLAYS);
        }

        public double GetDuration()
        {
            // An endless play count also gives zero, because INF_PLAYS is zero.
            if ( freqTimer.GetDuration() == 0 || maxPlays == 0 )
            {
                return 0;
            }
            return freqTimer.GetDuration() * maxPlays;
        }

        public int GetFrames()
        {
            return freqTimer.GetFrames();
        }

        public int GetMinFrame()
        {
            return minFrame;
        }

        public int GetMaxPlays()
        {
            return maxPlays;
        }

        public int GetCurPlay()
        {
            return curPlay;
        }

        public void Reset()
        {
            // The inner maxFrame is relative to minFrame, so the absolute max is passed.
            Reset( minFrame, freqTimer.GetMaxFrame() == INF_MAX_FRAME ? INF_MAX_FRAME : GetMaxFrame(), 1, maxPlays );
        }

        public void Reset( int argMinFrame, int argMaxFrame, int argCurPlay, int argMaxPlays )
        {
            if ( argMaxFrame != INF_MAX_FRAME )
            {
                freqTimer.Reset( Math.Max( 0, argMaxFrame - argMinFrame ) );
            }
            else
            {
                // Endless frames are passed on as-is so they are not clamped to zero.
                freqTimer.Reset( INF_MAX_FRAME );
            }

            SetMinFrame( argMinFrame );
            SetMaxPlays( argMaxPlays );
            SetCurPlay( argCurPlay );
        }

        //
        // Private Methods.
        //
        private void SetMinFrame( int argMinFrame )
        {
            minFrame = argMinFrame; // Should never get set to anything less than zero
        }

        private void SetMaxPlays( int argMaxPlays )
        {
            if ( argMaxPlays == INF_PLAYS )
            {
                maxPlays = INF_PLAYS;
            }
            else
            {
                maxPlays = Math.Max( 1, argMaxPlays );
                // A finite play count needs a finite frame range, or the loop could never finish a
                // play.
                ErrHand.ASSERT( freqTimer.GetMaxFrame() != INF_MAX_FRAME );
            }
        }

    }

}
