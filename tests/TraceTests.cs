/*
 * The #define holds only in this file, so Trace.Message prints when called from here but not from
 * the partial's other file. The test captures Console.Out and expects only the shown line.
 */
#define DEBUG_TRACE
using System;
using System.IO;
using CommonClasses;
using Xunit;

namespace Tests
{
    public partial class TraceTests
    {
        private static void TraceWithDebugTrace(string text)
        {
            Trace.Message(text);
        }

        [Fact]
        public void Message_PrintsOnlyWhenTheCallerCompilesWithDebugTrace()
        {
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                TraceWithDebugTrace("shown");
                TraceWithoutDebugTrace("hidden");
            }
            finally
            {
                // Restored in finally so a failure can't leave other tests writing into output.
                Console.SetOut(console);
            }
            Assert.Equal("[TRACE] - shown" + Environment.NewLine, output.ToString());
        }
    }
}
