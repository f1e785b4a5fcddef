using System;


namespace LORMETRO
{
    /// <summary>
    /// Fatal, Warning and DisplayError do nothing; only ASSERT has an effect.
    /// </summary>
    class ErrHand
    {
        private static string errBuf;
        private static bool mustCrash = false;

        /// <summary>
        /// A fatal error.
        /// </summary>
        public static void Fatal(string ARDesc)
        {
            Fatal(ARDesc, null);
        }

        public static void Fatal( string ARDesc, string msg)
        {
        }
        
        /// <summary>
        /// A warning is a suspicious happening - something
        /// that is non-destructive.  It just might
        /// need to be flagged as a bug.
        /// </summary>
        public static void Warning(string ARDesc)
        {
            Warning(ARDesc, null);
        }

        /// <summary>
        /// A warning is a suspicious happening with additional message
        /// that is non-destructive.
        /// </summary>
        public static void Warning(string ARDesc, string msg)
        {
        }

        public static void DisplayError(string PriMessage, string SecMessage)
        {
        }

        private static void Show(string ARDesc, string msg)
        {
        }

        public static void ASSERT(bool truthiness)
        {
            // Throws, so a failed check stops the current call chain.
            if (truthiness == false)
            {
                // If you're debugging, let's figure out why this ASSERT FAILED along with the call stack.
                throw new Exception( "ASSERT FAILED. Check the call stack, yo." );
            }
        }
    }
}
