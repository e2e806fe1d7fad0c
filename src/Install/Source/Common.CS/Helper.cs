using System.Windows.Forms;


namespace Caltanex.Common
{
	/// <summary>
	/// Opens help files whose location is resolved through Windows Installer rather than a fixed
	/// path.
	/// </summary>
	public class Helper
	{
		/// <summary>
		/// Shows help using an infor block in the registry.
		/// </summary>
		/// <param name="productCode">The product code.</param>
		/// <param name="featureName">Name of the feature.</param>
		/// <param name="componentId">The component id.</param>
		/// <remarks>
		///   This method uses the Help.ShowHelp method to display help contained
		///   in the Windows Registry by the Setup component. For instance, this
		///   would be needed when showing a help file that has an installation
		///   dependency. If this method is used, some basic information needs
		///   to be known in advance, specifically, the <c>productCode</c>, 
		///   <c>featureName</c>, and <c>componentId</c>.
		///   </p>
		///   <p>
		///   <b>Implementation Details</b>:
		///   The actual key used for the HTML Help is not:
		///   <c>[productCode]+[featureName]+[componentID]</c>
		///   <br/>
		///   But should be:
		///   <c>HKLM\Software\Microsoft\Windows\CurrentVersion\Installer\UserData\S-1-5-18\Components\[productCode]+[featureName]+[componentID]</c>
		/// </remarks>
		public static void ShowHelp(string productCode, string featureName,
			string componentId)
		{
			// Opens the table of contents, so no topic is needed and an empty one is passed.
			ShowHelp(HelpNavigator.TableOfContents, string.Empty,
				     productCode, featureName, componentId);
		}

		/// <summary>
		/// Shows help using an infor block in the registry.
		/// </summary>
		/// <param name="helpNavigator">The help navigator.</param>
		/// <param name="helpTopic">The help topic.</param>
		/// <param name="productCode">The product code.</param>
		/// <param name="featureName">Name of the feature.</param>
		/// <param name="componentId">The component id.</param>
		/// <remarks>
		///   This method uses the Help.ShowHelp method to display help contained
		///   in the Windows Registry by the Setup component. For instance, this
		///   would be needed when showing a help file that has an installation
		///   dependency. If this method is used, some basic information needs
		///   to be known in advance, specifically, the <c>productCode</c>, 
		///   <c>featureName</c>, and <c>componentId</c>.
		///   </p>
		///   <p>
		///   <b>Implementation Details</b>:
		///   The actual key used for the HTML Help is not:
		///   <c>[productCode]+[featureName]+[componentID]</c>
		///   <br/>
		///   But should be:
		///   <c>HKLM\Software\Microsoft\Windows\CurrentVersion\Installer\UserData\S-1-5-18\Components\[productCode]+[featureName]+[componentID]</c>
		/// </remarks>
		public static void ShowHelp(HelpNavigator helpNavigator, string helpTopic,
			string productCode, string featureName, string componentId)
		{
			// Resolving through the installer yields the file path for the given component; a
			// non-zero installer result raises ApplicationException here and no help window opens.
			string data = NativeMsi.ProvideComponent(productCode,
				featureName, componentId);
			// The resolved path is passed as the help URL, with a new Control that has no parent
			// given as the owner.
			Help.ShowHelp(new Control(), data, helpNavigator, helpTopic);
		}
	}
}
