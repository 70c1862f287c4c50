/*
 * Mutable record with no behavior: an adapter id, an integer duration, an elapsed time and three
 * flags.
 */
using System;

namespace BmcKit
{
    internal sealed class HomeRun
    {
        public string AdapterId = "";
        public int Duration;
        public bool Finished;
        public bool Wired;
        public bool DefaultsStarted;
        public TimeSpan Elapsed;
    }
}
