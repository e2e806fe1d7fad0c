/*
 * Declares the callback type for Exporter's progress messages.
 */
namespace Microsoft.WindowsInstaller.NativeExporter
{
	public delegate void ExporterMessageHandler(string Message);
}
