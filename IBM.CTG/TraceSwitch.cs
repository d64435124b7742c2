/*
 * Reads client trace settings from an optional appsettings.json in the working directory. A
 * positive integer at Logging:TraceLevel sets the level and opens a trace file, named from
 * Logging:FileName or a default plus the process ID, and adds it as a listener to
 * System.Diagnostics.Trace. Otherwise the level keeps its zero value and no file is opened. The
 * Trace class copies the level, file name, dump offset and dump length from this switch in its
 * static constructor.
 */
using System;
using System.Linq;
using System.Diagnostics;
using Microsoft.Extensions.Configuration;
using System.IO;

namespace IBM.CTG
{
	/// <summary>
	/// Reads the client trace settings from appsettings.json.
	/// </summary>
	internal class TraceSwitch : System.Diagnostics.Switch
	{
		private const string DATA_DUMP_OFFSET_ATTRIBUTE = "dataDumpOffset";
		private const string DATA_DUMP_LENGTH_ATTRIBUTE = "dataDumpLength";
	
		private TraceLevel traceLevel;

		/// <summary>
		/// The name of the trace file.
		/// </summary>
		public string TraceFileName;

		private long dataDumpOffset;

		/// <summary>
		/// Used as the data dump length when nothing assigns another value.
		/// </summary>
		private long dataDumpLength = 128;

		/// <summary>
		/// Creates a TraceSwitch using the given name and description.
		/// </summary>
		/// <param name="displayName">A name used to identify the switch.</param>
		/// <param name="description">A brief description of the switch.</param>
		public TraceSwitch(string displayName, string description)
			: base(displayName, description)
		{
			// A missing file is allowed here, unlike in SslGatewayConnection, where
			// appsettings.json is required.
			var configBuilder = new ConfigurationBuilder().SetBasePath(Directory.GetCurrentDirectory()).AddJsonFile("appsettings.json", optional: true, reloadOnChange: GatewayConnection.getCtgreloadonchange());
			var configuration = configBuilder.Build();
			string traceLevelString = configuration["Logging:TraceLevel"];
			
			int traceLevelInt;
			// If it a valid number and not 0
			if ((traceLevelString != null) && int.TryParse(traceLevelString, out traceLevelInt) && traceLevelInt > 0)
			{
				traceLevel = (TraceLevel)traceLevelInt;
				TraceFileName = configuration["Logging:FileName"];
				// The process ID suffix gives each process its own file, e.g. trace.log becomes
				// trace.log_1234.
				int processId = System.Diagnostics.Process.GetCurrentProcess().Id;
				
				if (TraceFileName == null)
				{
					TraceFileName = "Application.trc";
					TraceFileName = TraceFileName + "_" + processId;
					
				}
				else if (TraceFileName != null)
				{
					TraceFileName = TraceFileName + "_" + processId;
					
				}
				
				// FileMode.Append creates the file if absent and adds to it otherwise; the stream
				// is handed to the listener and not closed here.
				FileStream traceFile = new FileStream(TraceFileName, FileMode.Append, FileAccess.Write);
				System.Diagnostics.Trace.Listeners.Add(new TextWriterTraceListener(traceFile));
			}
			
		}
		
		public TraceLevel TraceLevel
		{
			get
			{
				return traceLevel;
			}
			set
			{
				Console.WriteLine("value = {0}", value);
				traceLevel = value;
			}
		}
		
		public long DataDumpLength
		{
			get
			{
				return dataDumpLength;
			}
			set
			{
				dataDumpLength = value;
			}
		}
		
		public long DataDumpOffset
		{
			get
			{
				return dataDumpOffset;
			}
			set
			{
				dataDumpOffset = value;
			}
		}

		protected override string[] GetSupportedAttributes()
		{
			return new string[] { "fileName", 
				DATA_DUMP_OFFSET_ATTRIBUTE, 
				DATA_DUMP_LENGTH_ATTRIBUTE 
			};
		}

		/// <summary>
		/// SwitchSetting values with no named TraceLevel member are ignored, leaving the level
		/// unchanged.
		/// </summary>
		protected override void OnSwitchSettingChanged()
		{
			if (Enum.IsDefined(typeof(TraceLevel), SwitchSetting))
			{
				TraceLevel = (TraceLevel)SwitchSetting;
			}
		}

		/// <summary>
		/// An absent or non-numeric attribute leaves the current offset or length as it was.
		/// </summary>
		private void InitializeCustomAttributes()
		{
			long dataDumpOffset;
			if (Attributes.ContainsKey(DATA_DUMP_OFFSET_ATTRIBUTE) && long.TryParse(Attributes[DATA_DUMP_OFFSET_ATTRIBUTE], out dataDumpOffset))
			{
				DataDumpOffset = dataDumpOffset;
			}

			long dataDumpLength;
			if (Attributes.ContainsKey(DATA_DUMP_LENGTH_ATTRIBUTE) && long.TryParse(Attributes[DATA_DUMP_LENGTH_ATTRIBUTE], out dataDumpLength))
			{
				DataDumpLength = dataDumpLength;
			}

		}
	}
}
