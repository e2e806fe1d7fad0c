/* Stand-in for kernel32.dll's FormatMessage, as InstallerException (Nexpo) and NativeMsi (Caltanex.Common)
 * call it: the Windows system message for each error code that the msi.dll stand-in (msi.c) returns.
 * Writes the text into the caller's char buffer and returns its length, or 0 for a code it doesn't know. */
#include <stdint.h>
#include <stdio.h>

static const struct { unsigned code; const char *text; } messages[] = {
	{ 5, "Access is denied." },
	{ 6, "The handle is invalid." },
	{ 8, "Not enough memory resources are available to process this command." },
	{ 13, "The data is invalid." },
	{ 14, "Not enough memory resources are available to complete this operation." },
	{ 87, "The parameter is incorrect." },
	{ 110, "The system cannot open the device or file specified." },
	{ 120, "This function is not supported on this system." },
	{ 234, "More data is available." },
	{ 1168, "Element not found." },
	{ 1246, "Continue with work in progress." },
	{ 1605, "This action is only valid for products that are currently installed." },
	{ 1606, "Feature ID not registered." },
	{ 1607, "Component ID not registered." },
	{ 1608, "Unknown property." },
	{ 1615, "SQL query syntax invalid or unsupported." },
	{ 1616, "Record field does not exist." },
	{ 1627, "Function failed during execution." },
	{ 1628, "Invalid or unknown table specified." },
	{ 1629, "Data supplied is of wrong type." },
	{ 1804, "The specified datatype is invalid." },
};

uint32_t FormatMessage(uint32_t flags, void *source, uint32_t messageId, uint32_t languageId,
	char *buffer, uint32_t size, void *arguments)
{
	for (size_t i = 0; i < sizeof messages / sizeof messages[0]; i++)
	{
		if (messages[i].code == messageId)
		{
			int length = snprintf(buffer, size, "%s\r\n", messages[i].text);
			return length < (int)size ? (uint32_t)length : 0;
		}
	}
	return 0;
}
