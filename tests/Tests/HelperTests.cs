/*
 * Writes a temporary tab-separated component list before each test and points the MSI_COMPONENTS
 * environment variable at it. It then checks that Helper.ShowHelp accepts both listed features,
 * and that it throws ApplicationException with the expected message for an unknown product or
 * component.
 */
using System;
using System.IO;
using Caltanex.Common;
using Xunit;

namespace Tests
{
	// Helper.ShowHelp with the installed components listed in the file that MSI_COMPONENTS names.
	public class HelperTests : IDisposable
	{
		private const string Product = "{6E2A5C2D-4B1F-4E57-9B0A-1C2D3E4F5A6B}";
		private const string Component = "{0B8F2E4A-7C3D-4A59-8E6F-A1B2C3D4E5F6}";
		private readonly string components = Path.GetTempFileName();

		public HelperTests()
		{
			// Both rows share the product and component and differ only in feature name and path;
			// the Docs path is 10 + 600 + 4 = 614 characters long.
			File.WriteAllText(this.components, string.Format(
				"{0}\tHelp\t{1}\t/opt/calc/calc.chm\n{0}\tDocs\t{1}\t/opt/calc/{2}.chm\n",
				Product, Component, new string('d', 600)));
			Environment.SetEnvironmentVariable("MSI_COMPONENTS", this.components);
		}

		public void Dispose()
		{
			File.Delete(this.components);
		}

		[Fact]
		public void ShowsAnInstalledComponent()
		{
			Helper.ShowHelp(Product, "Help", Component);
			Helper.ShowHelp(Product, "Docs", Component);
		}

		[Fact]
		public void UnknownComponentsThrowTheSystemMessage()
		{
			ApplicationException exception = Assert.Throws<ApplicationException>(() => Helper.ShowHelp("{00000000-0000-0000-0000-000000000000}", "Help", Component));
			Assert.Equal("This action is only valid for products that are currently installed.", exception.Message);
			exception = Assert.Throws<ApplicationException>(() => Helper.ShowHelp(Product, "Help", "{00000000-0000-0000-0000-000000000000}"));
			Assert.Equal("Component ID not registered.", exception.Message);
		}
	}
}
