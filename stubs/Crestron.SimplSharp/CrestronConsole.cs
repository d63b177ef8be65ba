/*
 * Stand-in for the Crestron processor's console (Crestron.SimplSharp), which is not to be had
 * here. PrintLine writes to standard output; a console command is answered from the environment
 * variable CRESTRON_ followed by the command in capitals.
 */
using System;

namespace Crestron.SimplSharp
{
	public static class CrestronConsole
	{
		public static void PrintLine(string message)
		{
			Console.WriteLine(message);
		}

		public static bool SendControlSystemCommand(string command, ref string response)
		{
			string lReply = Environment.GetEnvironmentVariable("CRESTRON_" + command.ToUpperInvariant());
			response = lReply ?? string.Empty;
			return lReply != null;
		}
	}
}
