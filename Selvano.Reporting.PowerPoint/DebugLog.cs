using System.Diagnostics;
using Aspose.Slides;
using Selvano.Utils;

namespace Selvano.Reporting.PowerPoint
{
	/// <summary>
	///     Wrapper for debug logging at runtime
	/// </summary>
	static class DebugLog
	{
		/// <summary>
		///     Extracts the caller name
		/// </summary>
		/// <param name="frame">The stack frame to extract</param>
		/// <returns>The method name</returns>
		private static string ExtractCallingMethodName(StackFrame frame)
		{
			string s = frame.GetMethod().DeclaringType.ToString();
			int i = s.LastIndexOf(".");
			// Keeps only the short type name after the last dot
			s = (i > -1) ? s.Substring(i + 1) : s;

			return s + ":" + frame.GetMethod().Name;
		}

		/// <summary>
		///     Writes a log entry
		/// </summary>
		/// <param name="msg">The message to log</param>
		/// <param name="skipFrames">Amount of frames to skip from the stacktrace in order to get the proper method name</param>
		public static void Log(string msg, int skipFrames)
		{
			// Frame 0 is this method, so 1 + skipFrames reaches the caller of Log, or further when
			// wrappers add frames
			Selvano.Utils.Log.WriteLogEntry("PowerPointExport", ExtractCallingMethodName(new StackTrace(0).GetFrames()[1 + skipFrames]) + ": " + msg,
				ErrorCode.PowerPointExport);
		}

		/// <summary>
		///     Retrieves extra information about a presentation for debugging purposes
		/// </summary>
		/// <param name="pres">The presentation to get information from</param>
		/// <returns>A one-line user-readable string of the presentation</returns>
		public static string GetPresentationInformation(Presentation pres)
		{
			// A null presentation is logged as "{null}" rather than throwing
			return pres == null
				? "{null}"
				: "{slideamount: " + pres.Slides.Count + ", title: " + pres.DocumentProperties.Title +
				  ", hash code " + pres.GetHashCode() + "}";
		}
	}
}
