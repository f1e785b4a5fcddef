/*
 * Keeps the movies the game has loaded in one list. Load creates a Movie, sets its rectangles and
 * adds it. Release removes the movie's graphics and takes it out of the list. ClearLeftovers
 * empties the list without removing any graphics. The private helpers walk the same list to find,
 * pause, resume or describe movies.
 */
using System.Collections.Generic;

namespace LORMETRO
{
    public class ActiveMovies
    {
        private List<Movie> movieList = new List<Movie>();

        public ActiveMovies()
        {
        }

        /// <summary>
        /// The frame range is accepted but not used; every movie plays from its first frame.
        /// </summary>
        public Movie Load(string fileName, NancyRect src, NancyRect dest, bool loops, int firstFrame, int lastFrame)
        {
            Movie movie = new Movie(fileName, loops);
            movie.SetRects(src, dest);
            this.movieList.Add(movie);

            return movie;
        }

        /// <summary>
        /// Counts the entries that are the same object as the given movie. A movie made by Load is
        /// added once, so this gives 1 while it is loaded and 0 after Release.
        /// </summary>
        public int RefCount(Movie movie)
        {
            int retval = 0;

            foreach(var m in movieList) {
                    if( m == movie)
                    retval++;
                }

            return retval;
        }

        public bool Release(Movie movie)
        {
            movie.Remove();
            // List.Remove takes out only the first matching entry, and the method returns true in
            // every case.
            movieList.Remove(movie);
            return true;
        }

        public void Process(bool gameIsPaused)
        {
        }

        public void ClearLeftovers()
        {
            // Only forgets the movies; unlike Release, it does not call Remove on them.
            movieList.Clear();
        }

        private Movie Find(string fileName)
        {
            foreach(var m in movieList)
            {
                if( m.filename == fileName)
                {
                    return m;
                }
            }
            return null;
        }

        private void PauseAll()
        {
            foreach(var m in movieList)
            {
                m.Pause();
            }
        }

        private void ResumeActive()
        {
            foreach (var m in movieList)
            {
                m.Unpause();
            }
        }

        private List<string> GetMovieList()
        {
            List<string> moviesInfo = new List<string>();
            foreach( var m in movieList)
            {
                // Builds entries such as "a.mov frame3", with no space between the word and the
                // number.
                string mInfo = m.filename + " frame" + m.GetCurFrame();
                moviesInfo.Add(mInfo);
            }
            return moviesInfo;
        }
    }
}
