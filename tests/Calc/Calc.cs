using System;

namespace Calc
{
	// Nexpo leaves this class out of its output and exports the methods that carry it.
	[AttributeUsage(AttributeTargets.Method)]
	public class DllExportAttribute : Attribute
	{
	}

	public class Arithmetic
	{
		[DllExport]
		public static int Add(int a, int b)
		{
			return a + b;
		}

		[DllExport]
		public static int Mul(int a, int b)
		{
			return a * b;
		}

		/// <summary>
		/// Sub has no DllExport, so it must not appear among the exports.
		/// </summary>
		public static int Sub(int a, int b)
		{
			return a - b;
		}
	}
}
