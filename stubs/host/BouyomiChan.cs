// Stand-in for the host application's speech engine: the talk task event that plug-ins handle, the
// host's text conversions, and the host's own speech, which prints the text on standard output.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;

namespace FNF.Utility
{
	public class BouyomiChan
	{
		public class TalkTask
		{
			public string SourceText;
		}

		public class TalkTaskStartedEventArgs : EventArgs
		{
			public TalkTask TalkTask;
			public bool Cancel;
		}

		public event EventHandler<TalkTaskStartedEventArgs> TalkTaskStarted;

		public WordList ReplaceWords = new WordList(false);
		public WordList RegexWords = new WordList(true);

		internal bool Skipped;

		// Folds character widths, e.g. full-width letters and digits to ASCII.
		public StringBuilder ConvertToUnifiedText(StringBuilder text)
		{
			return new StringBuilder(text.ToString().Normalize(NormalizationForm.FormKC));
		}

		// Hands the text to the plug-ins, then speaks it unless one of them cancelled or skipped it.
		public void AddTalkTask(string text)
		{
			TalkTaskStartedEventArgs args = new TalkTaskStartedEventArgs();
			args.TalkTask = new TalkTask();
			args.TalkTask.SourceText = text;
			Skipped = false;

			if (TalkTaskStarted != null)
				TalkTaskStarted(this, args);

			if (!args.Cancel && !Skipped)
				Console.WriteLine(text);
		}
	}

	// (pattern, replacement) pairs, applied in order as plain text or as regular expressions.
	public class WordList : List<KeyValuePair<string, string>>
	{
		private bool _Regex;

		public WordList(bool regex)
		{
			_Regex = regex;
		}

		public string Replace(string text, bool ignoreCase)
		{
			RegexOptions options = ignoreCase ? RegexOptions.IgnoreCase : RegexOptions.None;
			foreach (KeyValuePair<string, string> pair in this)
			{
				if (_Regex)
					text = Regex.Replace(text, pair.Key, pair.Value, options);
				else
					text = Regex.Replace(text, Regex.Escape(pair.Key), pair.Value.Replace("$", "$$"), options);
			}
			return text;
		}
	}

	public static class Base
	{
		// The folder, with its separator, of the assembly that asks.
		public static string CallAsmPath
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get { return Path.GetDirectoryName(Assembly.GetCallingAssembly().Location) + Path.DirectorySeparatorChar; }
		}

		// The name, without extension, of the assembly that asks.
		public static string CallAsmName
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get { return Assembly.GetCallingAssembly().GetName().Name; }
		}
	}
}
