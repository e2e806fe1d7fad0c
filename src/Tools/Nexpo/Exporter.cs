/*
 * Turns a managed assembly into one whose static methods marked with a DllExportAttribute can be
 * called from native code. Export first disassembles the input with ildasm into a fresh temporary
 * folder, then rewrites the IL text line by line in DllExport, then reassembles it with ilasm into
 * the output file. Disassemble must run before Assemble, because it fills resourceList with the
 * Win32 resource files ildasm produced, and Assemble passes them back to ilasm. All progress and
 * tool output goes out through the ExporterMessage event.
 */
using System;
using System.Collections;
using System.ComponentModel; // for Win32Exception
using System.Diagnostics;
using System.IO;
using System.Globalization;
using System.Runtime;
using System.Security.Permissions;
using System.Text;
using System.Text.RegularExpressions;

namespace Microsoft.WindowsInstaller.NativeExporter
{
	public class Exporter
	{
		private string inputfile;
		private string outputfile;
		private string ildasmpath;
		private string ilasmpath;
		/// <summary>
		/// Used both to pick ildasm's output flag and to read and write the IL files, so the text
		/// is read back in the encoding it was written in.
		/// </summary>
		private Encoding encoding;

		/// <summary>
		/// Raised by both OnExporterMessage overloads; with no subscriber, messages are dropped.
		/// </summary>
		public event ExporterMessageHandler ExporterMessage;

		/// <summary>
		/// Null until Disassemble runs, then holds full paths of the resource files ildasm
		/// reported; Assemble passes each one to ilasm by file name only.
		/// </summary>
		private ArrayList resourceList = null;

		/// <summary>
		/// Only stores the settings; nothing is checked or run until Export.
		/// </summary>
		public Exporter(string inputFile, string outputFile, Encoding encoding, string ildasmPath, string ilasmPath)
		{
			this.inputfile = inputFile;
			this.outputfile = outputFile;
			this.encoding = encoding;
			this.ildasmpath = ildasmPath;
			this.ilasmpath = ilasmPath;
		}

		/// <summary>
		/// Any failure inside is rethrown as an ApplicationException with the same message, and the
		/// temporary folder is removed in every case; the completion message is raised only when no
		/// exception occurred.
		/// </summary>
		public void Export(bool Debug)
		{
			this.OnExporterMessage("Begin with exporting functions...");

			string tempSubDirectory = this.CreateTempSubDirectory();
			try
			{
				// Both IL files live in the temporary folder, which is also the working directory
				// of both tools, so the tools are given only their file names.
				string disassemblyInputFile = Path.Combine(tempSubDirectory, "ILInput.il");
				string disassemblyOutputFile = Path.Combine(tempSubDirectory, "ILOutput.il");

				// For a bare output file name this is empty and no folder is created; Assemble
				// then resolves the name against the current directory.
				string outputDir = Path.GetDirectoryName(this.outputfile);

				if(!string.IsNullOrEmpty(outputDir) && !Directory.Exists(outputDir))
				{
					// create the destination directory if it does not exist
					Directory.CreateDirectory(outputDir);
				}

				// ildasm.exe
				this.Disassemble(this.inputfile, disassemblyInputFile);

				// Reads what ildasm wrote and writes the rewritten IL for ilasm, both in the
				// chosen encoding.
				using (TextReader tr = new StreamReader(disassemblyInputFile, this.encoding))
				{
					using (TextWriter tw = new StreamWriter(disassemblyOutputFile, false, this.encoding))
					{
						this.DllExport(tr, tw);
					}
				}

				// ilasm.exe
				this.Assemble(disassemblyOutputFile, outputfile, Debug);
			}
			catch(Exception ex)
			{
				throw new ApplicationException(ex.Message, ex);
			}
			finally
			{
				// Cleanup errors are swallowed inside DeleteTempSubDirectory, so they cannot
				// replace the exception being thrown.
				this.DeleteTempSubDirectory(tempSubDirectory);
			}

			this.OnExporterMessage("Exporting functions completed successfully...");
		}

		/// <summary>
		/// Example: input "a.dll", current directory C:\w and UTF-8 give "\"C:\w\a.dll\"
		/// /out=\"ILInput.il\" /nobar /linenum  /utf8"; any other encoding adds no flag.
		/// </summary>
		private void Disassemble(string assemblyFile, string ilFile)
		{
			CultureInfo culture = CultureInfo.InvariantCulture;
			string expandString = "\"{0}\" /out=\"{1}\" /nobar /linenum {2}";
			string arguments = string.Format(
				culture,
				expandString,
				Path.Combine(System.Environment.CurrentDirectory, assemblyFile),
				Path.GetFileName(ilFile),
				(this.encoding == Encoding.Unicode ? " /unicode" : (this.encoding == Encoding.UTF8 ? " /utf8" : "")));

			// Reset on every call, so only resources from this disassembly are passed on to ilasm.
			this.resourceList = new ArrayList();
			this.OnExporterMessage("Using ildasm.exe with this arguments: {0}", arguments);
			ProcessStartInfo processInfo = new ProcessStartInfo(ildasmpath);
			processInfo.Arguments = arguments;
			processInfo.UseShellExecute = false;
			processInfo.CreateNoWindow = true;
			processInfo.WindowStyle = ProcessWindowStyle.Hidden;

			// Must start it otherwise ildasm maybe will failed
			processInfo.WorkingDirectory = Path.GetDirectoryName(ilFile);

			// Only standard error is read; ildasm's resource notices and other diagnostics are
			// taken from there.
			processInfo.RedirectStandardError = true;

			Process currentprocess;
			try
			{
				// A Win32Exception here means the executable could not be started, and it is
				// turned into a FileNotFoundException that says where the tool is looked for.
				currentprocess = Process.Start(processInfo);
			}
			catch (Win32Exception Win32Exc)
			{
				string Msg = string.Format(
					"The application cannot find \"{0}\". " + 
					"Make sure, that \"ildasm.exe\" is in the current directory, in the CLR runtime directory " + 
					"or the parent directory is referenced by the environment variable PATH.", ildasmpath);
				throw new FileNotFoundException(Msg, ildasmpath, Win32Exc);
			}

			string line;
			// Reads until ildasm closes the stream; lines announcing a resource file are kept, all
			// others are forwarded as messages.
			while ((line = currentprocess.StandardError.ReadLine()) != null)
			{
				if(line.StartsWith("// WARNING: Created Win32 resource file "))
				{
					// The text after the fixed prefix is taken as a file name relative to the
					// temporary folder; for a line ending in "x.res" the full path is
					// <temp>\x.res.
					string fileName =  Path.Combine(Path.GetDirectoryName(ilFile), line.Substring("// WARNING: Created Win32 resource file ".Length));
					resourceList.Add(fileName);
				}
				else
				{
					this.OnExporterMessage(line);
				}
			}

			// Wait till ILDASM finished...
			currentprocess.WaitForExit();

			// A nonzero exit stops the export; Export wraps this exception again.
			if(currentprocess.ExitCode != 0)
			{
				throw new ApplicationException(string.Format("The application cannot disassemble the file \"{0}\". The Process exit code is \"{1}\".", assemblyFile, currentprocess.ExitCode.ToString()));
			}
		}

		/// <summary>
		/// Example: "ILOutput.il", output "out.DLL" and debug on give "\"ILOutput.il\"
		/// /output=\"C:\w\out.DLL\" /nologo /quiet /dll /debug". The extension is compared
		/// lowercased, and any other extension, or none, gives /exe.
		/// </summary>
		private void Assemble(string ilFile, string assemblyFile, bool debug)
		{
			CultureInfo culture = CultureInfo.InvariantCulture;
			string expandString = "\"{0}\" /output=\"{1}\" /nologo /quiet {2}{3}";
			string arguments = string.Format(
				culture,
				expandString,
				Path.GetFileName(ilFile),
				Path.Combine(System.Environment.CurrentDirectory, assemblyFile),
				(Path.GetExtension(assemblyFile).ToLower() == ".dll" ? "/dll" : "/exe"),
				(debug ? " /debug" : ""));

			if(resourceList != null)
			{
				foreach(string resFile in resourceList)
				{
					// Adds one /resource option per file, by name only, which works because ilasm
					// runs in the folder where ildasm wrote the files.
					arguments = string.Format(@"{0} /resource=""{1}""", arguments, Path.GetFileName(resFile));
				}
			}

			this.OnExporterMessage("Using ilasm.exe with this arguments: {0}", arguments);
			ProcessStartInfo processInfo = new ProcessStartInfo(ilasmpath);
			processInfo.Arguments = arguments;
			processInfo.UseShellExecute = false;
			processInfo.CreateNoWindow = true;
			processInfo.WindowStyle = ProcessWindowStyle.Hidden;

			// Must start it otherwise ildasm maybe will failed
			processInfo.WorkingDirectory = Path.GetDirectoryName(ilFile);

			// Only standard output is read here, unlike ildasm.
			processInfo.RedirectStandardOutput = true;

			Process currentprocess;
			try
			{
				currentprocess = Process.Start(processInfo);
			}
			catch (Win32Exception Win32Exc)
			{
				string Msg = string.Format(
					"The application cannot find \"{0}\". " + 
					"Make sure, that \"ilasm.exe\" is in the current directory, in the CLR runtime directory " + 
					"or the parent directory is referenced by the environment variable PATH.", ilasmpath);
				throw new FileNotFoundException(Msg, ilasmpath, Win32Exc);
			}

			string line;
			while ((line = currentprocess.StandardOutput.ReadLine()) != null)
			{
				// Drops blank lines and ilasm's routine progress lines and forwards the rest.
				if(line.Length > 0 &&
					!line.StartsWith("Assembling '") &&
					!line.StartsWith("Source file is") &&
					!line.StartsWith("Operation completed successfully"))
				{
					OnExporterMessage(line);
				}
			}

			// Wait till ILASM finished...
			currentprocess.WaitForExit();

			if(currentprocess.ExitCode != 0)
			{
				throw new ApplicationException(string.Format("The application cannot assemble the file \"{0}\". The Process exit code is \"{1}\".", ilFile, currentprocess.ExitCode.ToString()));
			}
		}

		/// <summary>
		/// Copies the IL line by line while tracking the last public static method seen. A
		/// DllExportAttribute custom line inside that method is not copied; .vtentry and .export
		/// lines are written in its place with the next export number, and matching .vtfixup and
		/// .data lines are queued until the end. The DllExportAttribute class definition is left
		/// out. A single .corflags directive is made sure of.
		/// </summary>
		private void DllExport(TextReader input, TextWriter output)
		{
			bool hasCorFlags = false;
			bool inDllExportAttribute = false;

			string methodName = null;
			IList fixups = new ArrayList();
			int methodnr = 0;
			this.OnExporterMessage("Exporting functions in progress...");
			Match match;
			while (true)
			{
				string line = input.ReadLine();
				if (line == null)
				{
					break; // end of source file
				}
				// The next line is appended to a public static method header and is not processed
				// on its own, so all later patterns see the joined text.
				match = Regex.Match(line, @"\.method\b.*\bpublic\b.*\bstatic\b.*\b(\w+)");
				if (match.Success)
				{
					line += input.ReadLine();
				}

				// From here up to the "end of class" comment no line is written, including this
				// line and that comment.
				match = Regex.Match(line, @"\.class\b.*\bDllExportAttribute");
				if (match.Success)
				{
					// starting class definition of predefined DllExportAttribute class
					inDllExportAttribute = true;
				}
				else
				{
					match = Regex.Match(line, @"\/\/ end of class\b.*\bDllExportAttribute");
					if (match.Success)
					{
						// ending class definition of predefined DllExportAttribute class
						inDllExportAttribute = false;
					}
					else
					{
						// Every method header resets the candidate, so an attribute inside a
						// method that is not public static exports nothing.
						match = Regex.Match(line, @"\.method\b.*\b\w+\(");
						if (match.Success)
						{
							// Because of the greedy match, the group is the last word directly
							// before a '(' in the header.
							match = Regex.Match(line, @"\.method\b.*\bpublic\b.*\bstatic\b.*\b(\w+)\(");
							if (match.Success)
							{
								// static method declaration
								methodName = match.Groups[1].Value;
							}
							else
							{
								methodName = null;
							}
						}
						match = Regex.Match(line, @"\.custom instance void\b.*\bDllExportAttribute");
						if (match.Success)
						{
							// attribute declaration
							if (methodName != null)
							{
								// set fixup
								++methodnr;
								// Numbers start at 1 and use at least two digits: the third export
								// gets VT_03, the hundredth VT_100.
								fixups.Add(string.Format(".vtfixup [1] int32 fromunmanaged at VT_{0:d2}", methodnr));
								fixups.Add(string.Format(".data VT_{0:d2} = int32(0)", methodnr));
								output.WriteLine(@"    .vtentry {0}:1", methodnr);
								output.WriteLine(@"    .export [{0}] as {1}", methodnr, methodName);
								// Cleared so that a second attribute line in the same method does
								// not export it twice.
								methodName = null;
							}

							// do not write this
						}
						else
						{
							// Runs once: an existing .corflags line is replaced by the fixed
							// value, or, if a .class line comes first, the directive is written
							// just before it.
							if (!hasCorFlags)
							{
								match = Regex.Match(line, @"\.corflags\b");
								if (match.Success)
								{
									line = ".corflags 0x00000002";
									hasCorFlags = true;
								}
								match = Regex.Match(line, @"\.class\b");
								if (match.Success)
								{
									output.WriteLine(".corflags 0x00000002");
									hasCorFlags = true;
								}
							}
							// Leaves out the body of the DllExportAttribute class.
							if (!inDllExportAttribute)
							{
								// write this line
								output.WriteLine(line);
							}
						}
					}
				}
			}

			// The queued fixups go after all other IL, two lines per exported method.
			foreach (string str in fixups)
			{
				output.WriteLine(str);
			}
		}

		/// <summary>
		/// Tries random names such as "EXPFF" (for 255) under the system temp folder until one does
		/// not exist, then creates it.
		/// </summary>
		private string CreateTempSubDirectory()
		{
			string tempPath = Path.GetTempPath();
			string path;
			Random random = new Random();
			do
			{
				path = Path.Combine(tempPath, String.Format("EXP{0:X}", random.Next()));
			} while(Directory.Exists(path));

			Directory.CreateDirectory(path);

			this.OnExporterMessage(@"Create temporary Folder: ""{0}""", path);
			return path;
		}

		/// <summary>
		/// All errors are ignored, and the message is raised only if deletion got through.
		/// </summary>
		private void DeleteTempSubDirectory(string directoryName)
		{
			try
			{
				if(Directory.Exists(directoryName))
				{
					Directory.Delete(directoryName, true);
				}

				this.OnExporterMessage(@"Delete temporary Folder: ""{0}""", directoryName);
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Applies String.Format, so format must not contain stray braces.
		/// </summary>
		private void OnExporterMessage(string format, params object[] arg)
		{
			if(this.ExporterMessage != null)
			{
				this.ExporterMessage(String.Format(format, arg));
			}
		}

		/// <summary>
		/// Passes text through unformatted; tool output lines go here, so braces in them are not
		/// read as placeholders.
		/// </summary>
		private void OnExporterMessage(string Message)
		{
			if(this.ExporterMessage != null)
			{
				this.ExporterMessage(Message);
			}
		}
	}
}
