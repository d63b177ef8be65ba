/*
 * Stand-in for the driver's hidden string table. It decodes nothing and holds no text: each id
 * gives back an opaque token, the id's invariant-culture text.
 */
using System.Globalization;

internal static class av
{
	internal static string ml(int id)
	{
		return id.ToString(CultureInfo.InvariantCulture);
	}
}
