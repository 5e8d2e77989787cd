/*
 * Writes each message to the console, prefixed with the local time to a ten-thousandth of a
 * second.
 */
using System;

namespace WELLELIN.Classes;

class Logging
{
	public static void WriteLine(string text) {
		Console.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:ffff") + " - " + text);
	}
}
