using System;
using System.Linq;
using System.Diagnostics;

namespace IBM.CTG
{
	/// <summary>
	/// Instructions masks for suppressing request data from traces.
	/// </summary>
	internal struct MaskSection
	{
		public int Offset;
		public int Length;

		public MaskSection(int offset, int length)
		{
			this.Offset = offset;
			this.Length = length;
		}
	}
	
	/// <summary>
    /// Methods to control the client trace facility
    /// </summary>
	public static class Trace
	{
		private const string CTG_TRACE_LEVEL_VAR = "CTG_CLIENT_TRACE_LEVEL";
		private const string CTG_TRACE_SWITCH_NAME = "CtgTrace";
		private const string CTG_TRACE_SWITCH_DESC = "IBM CICS Transaction Gateway client trace configuration";

		private static TraceLevel traceLevel;

		/// <summary>
		/// The name of the trace file.
		/// </summary>
		private static string traceFileName;
		private static ITrace traceWriter;

		private static long dataDumpLength;

		private static long dataDumpOffset;

		private static bool headerPrinted;

		
		/// <summary>
		/// Static Trace class constructor which initializes the trace level from
		/// the runtime configuration.
		/// </summary>
		static Trace()
		{
			traceWriter = new DefaultTrace();

			TraceSwitch traceSwitch = new TraceSwitch(CTG_TRACE_SWITCH_NAME, CTG_TRACE_SWITCH_DESC);
			
			traceLevel = traceSwitch.TraceLevel;
			traceFileName = traceSwitch.TraceFileName;
			PrintHeader();
			DataDumpOffset = traceSwitch.DataDumpOffset;
			DataDumpLength = traceSwitch.DataDumpLength;

			Exit(typeof(Trace), 4096, "static Trace");
		}

		/// <summary>
		/// Returns the level of trace currently being output
		/// </summary>
		public static TraceLevel TraceLevel
		{
			get
			{
				return traceLevel;
			}
			set
			{
				traceLevel = value;
				PrintHeader();
				Line(typeof(Trace), 4097, "Trace.TraceLevel set to {0}", traceLevel);
			}
		}

		/// <summary>
		/// The length of data to be included in trace output.
		/// </summary>
		public static long DataDumpLength
		{
			get
			{
				return dataDumpLength;
			}
			set
			{
				dataDumpLength = value;
				Line(typeof(Trace), 4098, "Trace.DataDumpLength set to {0}", dataDumpLength);
			}
		}

		/// <summary>
		/// The starting point in the array at which data is dumped to the trace file.
		/// </summary>
		public static long DataDumpOffset
		{
			get
			{
				return dataDumpOffset;
			}
			set
			{
				dataDumpOffset = value;
				Line(typeof(Trace), 4099, "Trace.DataDumpOffset set to {0}", DataDumpOffset);
			}
		}

		/// <summary>
		/// Retained for compatibility; has no effect.
		/// </summary>
		public static void DumpState()
		{
		}

		/// <summary>
		/// No longer used; has no effect.
		/// </summary>
		/// <param name="fileName">Name of the trace file</param>
		[Obsolete("No longer used.")]
		public static void SetTraceFile(string fileName)
		{
		}

		internal static void Exc(Object source, int traceID, Exception ex)
		{
			if (traceLevel >= TraceLevel.Error)
			{
				traceWriter.Exc(source, traceID, ex);
			}
		}

		internal static void Entry(Object source, int traceID, string method, params Object[] args)
		{
			if (traceLevel >= TraceLevel.Entry)
			{
				traceWriter.Entry(source, traceID, method, args);
			}
		}

		internal static void Exit(Object source, int traceID, string method)
		{
			if (traceLevel >= TraceLevel.Entry)
			{
				traceWriter.Exit(source, traceID, method);
			}
		}

		internal static void Exit(Object source, int traceID, string method, Object retVal)
		{
			if (traceLevel >= TraceLevel.Entry)
			{
				traceWriter.Exit(source, traceID, method, retVal);
			}
		}

		internal static void Line(Object source, int traceID, string message, params Object[] inserts)
		{
			if (traceLevel >= TraceLevel.Analysis)
			{
				traceWriter.Line(source, traceID, message, inserts);
			}
		}

		internal static void DataDump(Object source, int traceID, byte[] data, string caption, params MaskSection[] masks)
		{
			if (traceLevel >= TraceLevel.Debug)
			{
				traceWriter.DataDump(source, traceID, data, caption, masks);
			}
		}

		private static void PrintHeader()
		{
			if (!headerPrinted && traceLevel >= TraceLevel.Error)
			{
				traceWriter.PrintHeader();
				headerPrinted = true;
			}
		}
	}
}
