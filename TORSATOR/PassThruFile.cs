/*
 * Reads a par file of comma-separated records and writes the ver file that answers it. ParFile
 * parses the par file line by line into setup records (S), value parameters (P) and file
 * parameters (F). It skips remarks and blank lines and throws ParFileException with the line
 * number for anything else. Parameter carries one request together with its outcome. VerFile
 * writes the process error, whether any parameter failed, the invocation, and then one line per
 * parameter. The enum values are the numeric codes that the ver file prints zero-padded to four
 * digits.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using PSI.Interface.Xceed;

namespace TORSATOR
{
	public enum AccessControl
	{
		Read,
		Write,
		WriteRead
	}
	public enum ParameterError
	{
		NoError = 0,
		NoData = 1,
		OutOfRange = 2,
		InvalidParamName = 3,
		InvalidOperation = 4,
		UnauthorizedAccess = 5,
		VendorSpecific = 6,
		InvalidRecord = 7,
		VendorDefined = 950
	}
	public enum ProcessError
	{
		NoError = 1000,
		NoParamFile = 1001,
		NoDefFile = 1002,
		NoCalFile = 1003,
		NoRemFile = 1004,
		OSFileError = 1005,
		NoEndOfFileMarker = 1006,
		VendorIntfFalure = 1007,
		ModuleFailure = 1008,
		CommSwIntNotDef = 1009,
		InvocationError = 1010,
		ServiceNotActive = 1011,
		VendorDefined = 1950
	}

	internal class ParFile
	{
		public IDictionary<string, string> SetupRecords = new CaseInsensitiveStringDictionary();
		public List<Parameter> Parameters = new List<Parameter>();
		public List<Parameter> FileParameters = new List<Parameter>();
		public ParFile(string filePath)
		{
			using (StreamReader parReader = new StreamReader(File.OpenRead(filePath), Encoding.ASCII))
			{
				int LineNumber = 0;
				// Each match is one field followed by a comma or the end of the line. Group 1
				// holds an unquoted field, and group 2 holds the inside of a quoted one, which may
				// contain commas. For example, "a,b" yields the single field a,b.
				Regex csvParser = new Regex(@"(?:([^,""]*)|""([^""]*)"")(?:,|$)");
				bool setupRead = false;
				while (!parReader.EndOfStream)
				{
					string line = parReader.ReadLine();
					LineNumber++;
					line = line.Trim();
					// Parse the CSV-Parameter File line into its constituent fields.
					var fields = csvParser.Matches(line);
					// At the end of the line the pattern also makes one empty match, which Count -
					// 1 drops. So "P,001,R," yields three fields, with no empty fourth one, and an
					// empty line yields none and is skipped below.
					string[] lineFields = new string[fields.Count - 1];
					for (int fieldIndex = 0; fieldIndex < fields.Count - 1; fieldIndex++)
						lineFields[fieldIndex] = fields[fieldIndex].Groups[1].Success
							? fields[fieldIndex].Groups[1].Value.Trim()
							: fields[fieldIndex].Groups[2].Value.Trim();
					if (lineFields.Length < 1) continue;
					// Any first field that starts with R is a remark, not only the single letter
					// R.
					if (lineFields[0].StartsWith("R", StringComparison.OrdinalIgnoreCase)) continue;
					else if (lineFields[0].Equals("S", StringComparison.OrdinalIgnoreCase))
					{
						if (lineFields.Length < 3)
							throw new ParFileException("Invalid par file setup record", LineNumber);
						setupRead = true;
						// A failure of Add, such as a repeated setup name, is rethrown as a
						// ParFileException carrying this line's number.
						try
						{ SetupRecords.Add (lineFields[1], lineFields[2]); }
						catch (Exception ex)
						{ throw new ParFileException(String.Empty, ex, LineNumber); }
					}
					else if (lineFields[0].Equals("P", StringComparison.OrdinalIgnoreCase))
					{
						// P and F records are refused until an S record has been read, so only
						// remarks and blank lines may come first.
						if (!setupRead)
							throw new ParFileException("Only Remarks can precede the setup record in a par file.", LineNumber);
						if (lineFields.Length < 4)
							throw new ParFileException("Invalid parameter record", LineNumber);
						Parameter param = new Parameter();
						param.VendorName = lineFields[1];
						switch (lineFields[2].ToUpper())
						{
							case "R": param.Access = AccessControl.Read; break;
							case "W": param.Access = AccessControl.Write; break;
							case "B": param.Access = AccessControl.WriteRead; break;
							default: throw new ParFileException("Invalid Parameter access control", LineNumber);
						}
						// The fourth field is the value and an optional fifth is the comment. Any
						// further fields are ignored.
						param.Value = lineFields[3];
						if (lineFields.Length >= 5) param.Comment = lineFields[4];
						Parameters.Add(param);
					}
					else if (lineFields[0].Equals("F", StringComparison.OrdinalIgnoreCase))
					{
						if (!setupRead)
							throw new ParFileException("Only Remarks can precede the setup record in a par file.", LineNumber);
						// An F record needs type, name, access, input file and output file. The
						// comment is the optional sixth field.
						if (lineFields.Length < 5)
							throw new ParFileException("Invalid parameter record", LineNumber);
						var fParam = new Parameter();
						fParam.VendorName = lineFields[1];
						fParam.FileRecord = true;
						switch (lineFields[2].ToUpper())
						{
							case "R": fParam.Access = AccessControl.Read; break;
							case "W": fParam.Access = AccessControl.Write; break;
							case "B": fParam.Access = AccessControl.WriteRead; break;
							default: throw new ParFileException("Invalid Parameter access control", LineNumber);
						}
						fParam.InputFile = lineFields[3];
						fParam.OutputFile = lineFields[4];
						if (lineFields.Length >= 6) fParam.Comment = lineFields[5];
						FileParameters.Add(fParam);
					}
					else
					{
						throw new ParFileException("Invalid record type in Par file", LineNumber);
					}
				}
			}
		}
	}
	class Parameter
	{
		public string VendorName = "";
		/// <summary>
		/// This starts as NoError (0), so an untouched parameter is written back as 0000 with its
		/// value.
		/// </summary>
		public ParameterError ErrorType;
		public string ErrorDescription = "";
		public AccessControl Access;
		public string Value = "";
		public string Comment = "";
		public bool FileRecord = false;
		public string InputFile = "";
		public string OutputFile = "";
		public bool Attempted = false;
	}
	class VerFile
	{
		/// <summary>
		/// The default NoError is 1000, which the CERROR line prints as 1000.
		/// </summary>
		public ProcessError ProcessErrorType = ProcessError.NoError;
		public string ProcessErrorDescription = "";
		public string[] Invocation = new string[0];
		public List<Parameter> Parameters = new List<Parameter>(); 
		public void WriteToFile(string filePath)
		{
			// File.Create truncates any existing file. The StreamWriter in WriteToStream closes
			// the stream when it is done.
			WriteToStream(File.Create(filePath));
		}
		public void WriteToStream(Stream stream)
		{
			using (StreamWriter writer = new StreamWriter(stream, Encoding.ASCII))
			{
				// The description is always quoted, so an empty one is written as "".
				writer.WriteLine("S,CERROR,{0},\"{1}\"", ((int)ProcessErrorType).ToString("D4"), ProcessErrorDescription);
				// PERROR is T as soon as one parameter has an error code other than NoError.
				writer.WriteLine("S,PERROR,{0}", Parameters.Any(x => x.ErrorType != ParameterError.NoError) ? "T" : "F");
				writer.WriteLine("S,INVOCATION,{0}", String.Join(" ", Invocation));
				foreach (Parameter entry in Parameters)
				{
					string description;
					// A success reports the par file's comment. A failure reports ErrorDescription
					// or, when that is empty, the enum name, for example InvalidParamName for code
					// 3.
					if (entry.ErrorType == ParameterError.NoError) description = entry.Comment;
					else if (entry.ErrorDescription != "") description = entry.ErrorDescription;
					else description = entry.ErrorType.ToString();

					// The value is written only on success. A failed parameter gets an empty value
					// field and its code, for example 0003.
					writer.WriteLine("{0},{1},{2},{3},{4}",
						entry.FileRecord ? "F" : "P",
						Field(entry.VendorName),
						((int)entry.ErrorType).ToString("D4"),
						Field(entry.ErrorType == ParameterError.NoError ? entry.Value : ""),
						Field(description));
				}
			}
		}
		/// <summary>
		/// A field that holds a comma is quoted, as the par file allows.
		/// </summary>
		private static string Field(string value)
		{
			return value != null && value.Contains(",") ? "\"" + value + "\"" : value;
		}
	}
}
