/*
 * An exception that records the line number where an error arose and appends it to the message.
 */
using System;

namespace TORSATOR
{
	class ParFileException : Exception
	{
		public int LineNumber { get; private set; }
		public override string Message
		{ get { return base.Message + " occured at Line " + LineNumber; } }
		public ParFileException(string message, int lineNumber)
			: base(message)
		{ LineNumber = lineNumber; }
		public ParFileException(string message, Exception innerException, int lineNumber)
			: base(message, innerException)
		{ LineNumber = lineNumber; }
	}
}
