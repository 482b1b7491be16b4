/*
 * Turns a Godot Error code into a thrown .NET exception, so calls that return Error can be chained
 * with ThrowOnError. Error.Ok returns silently and every other code throws. The message gets the
 * numeric code and enum name appended, and a switch that groups related codes picks the exception
 * type.
 */
using System;
using System.IO;
using Godot;

namespace ColorMatch.Util
{
	public static class ErrorExtensions
	{
		/// <summary>
		/// Thrown for script compilation, linking and parsing codes, so callers can tell these
		/// apart from I/O and argument failures.
		/// </summary>
		public class GodotCompilerException : Exception
		{
			public GodotCompilerException(string message) : base(message)
			{
			}
		}

		/// <summary>
		/// Same as passing a null message, which falls back to the default text.
		/// </summary>
		public static void ThrowOnError(this Error error)
		{
			ThrowOnError(error, null);
		}

		public static void ThrowOnError(this Error error, string message)
		{
			if (error == Error.Ok)
			{
				return;
			}

			if (string.IsNullOrEmpty(message))
			{
				message = "Encountered Godot error.";
			}

			// Example: Error.FileNotFound with no message gives the default text followed by the
			// code in parentheses, its numeric value and then FileNotFound.
			message = message + string.Format(" (Code {0} {1})", (int)error, Enum.GetName(typeof(Error), error));

			switch (error)
			{
				// Generic errors
				case Error.Failed:
				case Error.Unavailable:
				case Error.Unconfigured:
					throw new Exception(message);
				case Error.Unauthorized:
					throw new UnauthorizedAccessException(message);
				case Error.ParameterRangeError:
					// ArgumentOutOfRangeException takes the parameter name first, so null goes
					// there and the text is passed as the message.
					throw new ArgumentOutOfRangeException(null, message);
				case Error.OutOfMemory:
					throw new OutOfMemoryException(message);
				case Error.FileNotFound:
					throw new FileNotFoundException(message);
				case Error.FileBadDrive:
					throw new DriveNotFoundException(message);
				case Error.FileBadPath:
					// FileBadPath is reported the same way as FileNotFound.
					throw new FileNotFoundException(message);
				case Error.FileNoPermission:
					throw new UnauthorizedAccessException(message);
				// I/O failures from files, locks, networking and the database codes below all
				// surface as IOException, so callers can catch them together.
				case Error.FileAlreadyInUse:
				case Error.FileCantOpen:
				case Error.FileCantWrite:
				case Error.FileCantRead:
				case Error.FileUnrecognized:
				case Error.FileCorrupt:
				case Error.FileMissingDependencies:
				case Error.FileEof:
					throw new IOException(message);
				case Error.CantOpen:
				case Error.CantCreate:
				case Error.QueryFailed:
				case Error.AlreadyInUse:
				case Error.Locked:
					throw new IOException(message);
				case Error.Timeout:
					throw new TimeoutException(message);
				case Error.CantConnect:
					throw new IOException(message);
				case Error.CantResolve:
					throw new IOException(message);
				case Error.ConnectionError:
					throw new IOException(message);
				case Error.CantAcquireResource:
					throw new Exception(message);
				case Error.CantFork:
					throw new Exception(message);
				case Error.InvalidData:
					// Maps to System.IO.InvalidDataException.
					throw new InvalidDataException(message);
				case Error.InvalidParameter:
					throw new ArgumentException(message);
				case Error.AlreadyExists:
				case Error.DoesNotExist:
					throw new Exception(message);
				case Error.DatabaseCantRead:
				case Error.DatabaseCantWrite:
					throw new IOException(message);
				// Scripting errors
				case Error.CompilationFailed:
				case Error.MethodNotFound:
				case Error.LinkFailed:
				case Error.ScriptFailed:
				case Error.CyclicLink:
				case Error.InvalidDeclaration:
				case Error.DuplicateSymbol:
				case Error.ParseError:
					throw new GodotCompilerException(message);
				case Error.Busy:
				case Error.Skip:
				case Error.Help:
					throw new Exception(message);
				case Error.Bug:
					throw new Exception(message);
				// Any code without a case still throws a plain Exception, so ThrowOnError never
				// returns for a non-Ok code.
				default:
					throw new Exception(message);
			}
		}
	}
}
