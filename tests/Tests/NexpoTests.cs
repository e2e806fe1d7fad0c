/*
 * Runs Nexpo.exe under mono against Calc.dll as a separate process in a fresh temporary folder for
 * each test. It checks the exit code and console output, the IL that ildasm.exe prints for the
 * written assembly, and the streams imported into an MSI database built with msibuild. Start runs
 * any command from stubsDir and captures its standard output, and Nexpo, Export, NewDatabase and
 * AssertStream all build on it.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Tests
{
	// Starts Nexpo.exe under mono as a user would, in a folder that holds the ildasm.exe and ilasm.exe stand-ins.
	public class NexpoTests : IDisposable
	{
		private static readonly string binDir = AppDomain.CurrentDomain.BaseDirectory;
		/// <summary>
		/// Five levels above the test output folder; every process started through Start runs with
		/// this as its working directory.
		/// </summary>
		private static readonly string stubsDir = Path.GetFullPath(Path.Combine(binDir, "../../../../../stubs"));
		/// <summary>
		/// A new GUID-named folder for each test instance, so the out.dll and setup.msi of one test
		/// never collide with another's.
		/// </summary>
		private readonly string workDir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

		public NexpoTests()
		{
			Directory.CreateDirectory(this.workDir);
		}

		public void Dispose()
		{
			Directory.Delete(this.workDir, true);
		}

		private static string Start(string fileName, string arguments, out int exitCode)
		{
			ProcessStartInfo info = new ProcessStartInfo(fileName, arguments);
			info.UseShellExecute = false;
			info.RedirectStandardOutput = true;
			info.WorkingDirectory = stubsDir;
			using (Process process = Process.Start(info))
			{
				// Output is read to the end before WaitForExit, so a child that fills the pipe
				// buffer cannot block waiting for a reader.
				string output = process.StandardOutput.ReadToEnd();
				process.WaitForExit();
				exitCode = process.ExitCode;
				return output;
			}
		}

		private static string Nexpo(string arguments, out int exitCode)
		{
			return Start("mono", string.Format("\"{0}\" {1}", Path.Combine(binDir, "Nexpo.exe"), arguments), out exitCode);
		}

		private string Export(string arguments)
		{
			int exitCode;
			// Every export reads Calc.dll and writes out.dll into workDir, with the given switches
			// appended; a non-zero exit fails the test and shows Nexpo's output as the message.
			string output = Nexpo(string.Format("\"{0}\" \"{1}\" {2}", Path.Combine(binDir, "Calc.dll"), Path.Combine(this.workDir, "out.dll"), arguments), out exitCode);
			Assert.True(exitCode == 0, output);
			return output;
		}

		private string NewDatabase(string table)
		{
			string database = Path.Combine(this.workDir, "setup.msi");
			int exitCode;
			// Creates a database with just one table of Name and Data columns; whether that table
			// is Binary decides if Nexpo can import into it.
			Start("msibuild", string.Format("\"{0}\" -q \"CREATE TABLE `{1}` (`Name` CHAR(72) NOT NULL, `Data` OBJECT NOT NULL PRIMARY KEY `Name`)\"", database, table), out exitCode);
			Assert.Equal(0, exitCode);
			return database;
		}

		private void AssertStream(string database, string row)
		{
			string stream = Path.Combine(this.workDir, row);
			int exitCode;
			// Runs through sh so that the stream msiinfo writes to standard output lands in a file
			// named after the row, which must then match out.dll byte for byte.
			Start("sh", string.Format("-c 'msiinfo extract \"{0}\" Binary.{1} > \"{2}\"'", database, row, stream), out exitCode);
			Assert.Equal(0, exitCode);
			Assert.Equal(File.ReadAllBytes(Path.Combine(this.workDir, "out.dll")), File.ReadAllBytes(stream));
		}

		[Fact]
		public void HelpPrintsSyntax()
		{
			int exitCode;
			string output = Nexpo("/?", out exitCode);
			Assert.Equal(1, exitCode);
			Assert.Contains("Nexpo version 1.0.4000.0", output);
			Assert.Contains("Syntax: NativeXporter <sourcefile> <outputfile>", output);
		}

		[Fact]
		public void ExportsTheMarkedMethods()
		{
			Assert.Contains("Exporting functions completed successfully...", this.Export("/debug"));
			int exitCode;
			string il = Start(Path.Combine(stubsDir, "ildasm.exe"), string.Format("\"{0}\"", Path.Combine(this.workDir, "out.dll")), out exitCode);
			Assert.Equal(0, exitCode);
			Assert.Contains(".corflags 0x00000002", il);
			Assert.Contains(".export [1] as Add", il);
			Assert.Contains(".export [2] as Mul", il);
			Assert.DoesNotContain("as Sub", il);
			Assert.DoesNotContain("DllExportAttribute", il);
		}

		[Fact]
		public void MissingSourceFails()
		{
			int exitCode;
			string output = Nexpo("nothere.dll out.dll", out exitCode);
			Assert.Equal(1, exitCode);
			Assert.Contains("The application experienced an error trying to open the file \"nothere.dll\"", output);
		}

		[Fact]
		public void ImportsIntoTheBinaryTable()
		{
			string database = this.NewDatabase("Binary");
			Assert.Contains("Importing stream completed successfully...", this.Export(string.Format("\"/database:{0}\" /streamname:Calc", database)));
			this.AssertStream(database, "Calc");
			// Without /streamname, the row is named NexpoBinary.
			this.Export(string.Format("\"/database:{0}\"", database));
			this.AssertStream(database, "NexpoBinary");
		}

		[Fact]
		public void ImportIntoNoDatabaseOrNoBinaryTableFails()
		{
			int exitCode;
			// The database path given here is Calc.dll itself, which is not an MSI database.
			string output = Nexpo(string.Format("\"{0}\" \"{1}\" \"/database:{0}\"", Path.Combine(binDir, "Calc.dll"), Path.Combine(this.workDir, "out.dll")), out exitCode);
			Assert.Equal(1, exitCode);
			Assert.EndsWith("The system cannot open the device or file specified.\n", output);
			output = Nexpo(string.Format("\"{0}\" \"{1}\" \"/database:{2}\"", Path.Combine(binDir, "Calc.dll"), Path.Combine(this.workDir, "out.dll"), this.NewDatabase("Other")), out exitCode);
			Assert.Equal(1, exitCode);
			Assert.EndsWith("SQL query syntax invalid or unsupported.\n", output);
		}
	}
}
