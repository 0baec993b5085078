using System.Collections.Generic;

namespace Plugin.SDK.HS_IPC.Pipe
{
	/// <summary>
	/// A byte-mode pipe (Mono on Linux has no message mode) keeps no message boundaries, so one
	/// read can hold several JSON messages back to back, e.g. {"cmd":"A"}{"cmd":"B"}.
	/// </summary>
	internal static class PipeMessage
	{
		/// <summary>
		/// Splits text at the end of each top-level JSON object or array; text after the last one
		/// is returned as it is, and text holding one message comes back whole.
		/// </summary>
		public static List<string> Split(string text)
		{
			List<string> messages = new List<string>();
			int depth = 0, start = 0;
			bool inString = false, escape = false;
			for (int i = 0; i < text.Length; i++)
			{
				char c = text[i];
				if (inString)
				{
					if (escape) escape = false;
					else if (c == '\\') escape = true;
					else if (c == '"') inString = false;
				}
				else if (c == '"') inString = true;
				else if (c == '{' || c == '[') depth++;
				else if ((c == '}' || c == ']') && --depth == 0)
				{
					messages.Add(text.Substring(start, i + 1 - start));
					start = i + 1;
				}
			}
			if (start < text.Length)
				messages.Add(text.Substring(start));
			return messages;
		}
	}
}
