using System;
using Caltanex.Common;

namespace ShowHelp
{
	// Shows the help file of an installed component through Caltanex.Common's Helper.ShowHelp.
	public class Program
	{
		private static int Main(string[] args)
		{
			// Exactly three arguments are required; any other count prints the syntax line and
			// exits with 1.
			if (args.Length != 3)
			{
				Console.WriteLine("Syntax: ShowHelp <productCode> <featureName> <componentId>");
				return 1;
			}
			try
			{
				Helper.ShowHelp(args[0], args[1], args[2]);
				Console.WriteLine("shown");
				return 0;
			}
			catch (Exception exc)
			{
				Console.WriteLine(exc.Message);
				return 1;
			}
		}
	}
}
