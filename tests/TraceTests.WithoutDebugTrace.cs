using CommonClasses;

namespace Tests
{
    // Compiled without DEBUG_TRACE, unlike TraceTests.cs.
    public partial class TraceTests
    {
        private static void TraceWithoutDebugTrace(string text)
        {
            // DEBUG_TRACE isn't defined in this file, so this call prints nothing.
            Trace.Message(text);
        }
    }
}
