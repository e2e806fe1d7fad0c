/*
 * Command-line entry point. It takes an input and an output assembly plus options, runs Exporter
 * with ildasm and ilasm found on disk, and can then store the output file in the Binary table of
 * an installer database through MsiFunctions. It returns 0 on success and 1 after showing help or
 * on any error, writing every message to the console.
 */
using System;
using System.Text;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;

namespace Microsoft.WindowsInstaller.NativeExporter
{
	public class Global
	{
		public Global()
		{
		}

		/// <summary>
		/// Computed when the type is first used; only the help text uses it.
		/// </summary>
		private static readonly string applicationName = Global.GetAssemblyTitle();

		[STAThread]
		private static int Main(string[] args)
		{
			try
			{
				string inFile = string.Empty;
				string outFile = string.Empty;
				string dbaseName = string.Empty;
				string streamName = string.Empty;

				bool debugMode = false;

				Encoding encodingMode = Encoding.Default;

				// Fewer than two arguments, or "/?" first, shows help and returns 1.
				if(args.Length < 2 || args[0] == "/?")
				{
					Console.WriteLine(Global.ShowHelp());
					return 1;
				}

				// The first two arguments are always the input and output files. Later ones are
				// matched as options without regard to case, unknown ones are ignored, and between
				// /unicode and /utf8 the last one wins.
				for(int i = args.GetLowerBound(0); i <= args.GetUpperBound(0); i++)
				{
					if(i == args.GetLowerBound(0))
					{
						inFile = args[i];
					}
					else if(i == args.GetLowerBound(0)+1)
					{
						outFile = args[i];
					}
					else
					{
						string optionArg = args[i].ToUpper();
						if(optionArg.StartsWith("/DATABASE:"))
						{
							dbaseName = Global.GetStringPart("/DATABASE:", args[i]);
						}
						if(optionArg.StartsWith("/STREAMNAME:"))
						{
							streamName = Global.GetStringPart("/STREAMNAME:", args[i]);
						}
						if(optionArg == "/DEBUG")
						{
							debugMode = true;
						}
						if(optionArg == "/UNICODE")
						{
							encodingMode = Encoding.Unicode;
						}
						else if(optionArg == "/UTF8")
						{
							encodingMode = Encoding.UTF8;
						}
					}
				}

				//Change the data in the methods
				ModifyData(inFile, outFile, debugMode, encodingMode);

				// import steam in dbase
				if(dbaseName != string.Empty && File.Exists(dbaseName))
				{
					if(streamName == string.Empty)
					{
						streamName = "NexpoBinary";
					}
					MsiFunctions.AddBinaryStream(dbaseName, outFile, streamName);

					Console.WriteLine("Importing stream completed successfully...");
				}

				return 0;
			}
			catch(Exception Exc)
			{
				Console.WriteLine(Exc.Message);
				return 1;
			}
		}

		/// <summary>
		/// Removes the option prefix, ignoring case: "/Database:rtm.msi" gives "rtm.msi". The
		/// prefix is used as a regex pattern, and every occurrence is removed.
		/// </summary>
		private static string GetStringPart(string argument, string fullvalue)
		{
			return Regex.Replace(fullvalue, argument, string.Empty, RegexOptions.IgnoreCase);
		}

		private static void ModifyData(string sourceFile, string destinationFile, bool debugMode, Encoding encodingMode)
		{
			// Checked before the tools are looked up, so a wrong input path gives this error
			// first.
			if(!File.Exists(sourceFile))
			{
				throw new FileNotFoundException(string.Format("The application experienced an error trying to open the file \"{0}\"", sourceFile), sourceFile);
			}

			string ildasmPath = Global.GetFullFilePath("ildasm.exe");
			string ilasmPath = Global.GetFullFilePath("ilasm.exe");

			Exporter assemblyExport = new Exporter(sourceFile, destinationFile, encodingMode, ildasmPath, ilasmPath);
			
			// Message handler
			assemblyExport.ExporterMessage += new ExporterMessageHandler(assemblyExport_ExporterMessage);
			assemblyExport.Export(debugMode);
		}

		private static string ShowHelp()
		{
			System.Text.StringBuilder help = new StringBuilder();
			help.AppendFormat("{0} version {1}\n\n", Global.applicationName, System.Reflection.Assembly.GetExecutingAssembly().GetName().Version);
			help.Append("NativeXporter will modify the current assembly to export the specified methods.\n\n");
			help.Append("Syntax: NativeXporter <sourcefile> <outputfile> [/database:<FileName>] [/streamname:<Name>] [/debug] [/unicode or /utf8]\n\n");
			help.Append("sourcefile:\t\t Specify the source Assembly.\n");
			help.Append("outputfile:\t\t Compile to file with specified name.\n");
			help.Append("/database:<FileName>\t Import File in installer database.\n");
			help.Append("/streamname:<Name>\t Key of the row in the binary table.\n");
			help.Append("/debug:\t\t\t Include debug information.\n");
			help.Append("/utf8:\t\t\t Use UTF-8 encoding for output (default - ANSI).\n");
			help.Append("/unicode:\t\t Use UNICODE encoding for output.\n\n");
			help.Append("Example: NativeXporter infile.dll outfile.dll /database:rtm.msi /debug /unicode\n");
			return help.ToString();
		}

		/// <summary>
		/// Looks in the current directory first, then in the runtime directory; otherwise, or on
		/// any error, it returns the bare name and leaves the lookup to process start.
		/// </summary>
		private static string GetFullFilePath(string fileName)
		{
			string fullPathName = fileName;
			try
			{
				string localDir = Path.Combine(Environment.CurrentDirectory, fileName);
				if(File.Exists(localDir))
				{
					fullPathName = localDir;
				}
				else
				{
					// set ildasm.exe and ilasm.exe from the runtime directory
					string runtimeDir = Path.Combine(System.Runtime.InteropServices.RuntimeEnvironment.GetRuntimeDirectory(), fileName);
					if(File.Exists(runtimeDir))
					{
						fullPathName = runtimeDir;
					}
				}
			}
			catch(Exception)
			{
			}

			return fullPathName;
		}

		private static void assemblyExport_ExporterMessage(string Message)
		{
			Console.WriteLine(Message);
		}

		/// <summary>
		/// If the title attribute is missing, the null access is caught and the fixed title is
		/// used; any other error also gives that title.
		/// </summary>
		static private string GetAssemblyTitle()
		{
			string assTitle = string.Empty;
			try
			{
				// files, title
				Assembly currentAssembly = Assembly.GetExecutingAssembly();
				AssemblyTitleAttribute attrib = (AssemblyTitleAttribute)(Attribute.GetCustomAttribute(currentAssembly, typeof(AssemblyTitleAttribute)));
				assTitle = attrib.Title;
			}
			catch
			{
				assTitle = "Microsoft (R) .NET Assembly Native DLL-Exporter";
			}

			return assTitle;
		}
	}
}
