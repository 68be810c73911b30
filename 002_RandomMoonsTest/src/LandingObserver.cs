namespace RandomMoonsTest
{
    // Edge detector for the landed flag. True only on the call where landed
    // first becomes set, and Reset() re-arms it for the next landing.
    public sealed class LandingObserver
    {
        private bool wasLanded;

        public bool Observe(bool landed)
        {
            bool edge = landed && !wasLanded;
            // Storing the flag on every call means a false reading also re-arms the edge, not only
            // Reset().
            wasLanded = landed;
            return edge;
        }

        public void Reset() => wasLanded = false;
    }
}
