using System;
using System.Diagnostics;

namespace CommonClasses
{
	
	/// <summary>
	///  Class to print trace messages. If compiled with DEBUG_TRACE, the traces are printet to conole.
	/// </summary>
	public class Trace
	{
		/// <summary>
		/// Calls, including evaluation of their arguments, are removed at compile time unless
		/// DEBUG_TRACE is defined where they are made.
		/// </summary>
		[Conditional("DEBUG_TRACE")]
		public static void Message(String traceMessage)
		{
            Console.WriteLine("[TRACE] - " + traceMessage);
		}
	}
	
}
