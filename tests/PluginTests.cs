// Tests of the plug-in's jobs, run through the host stand-in's window as the host loads the plug-in,
// against the speech program stand-in's window (a file in a test folder, see stubs/user32).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

using FNF.BouyomiChanApp;
using Xunit;

using Eita = Plugin_Eita.Plugin_Eita;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class PluginTests : IDisposable
{
	/// <summary>
	/// The settings file sits beside the plug-in assembly, and each test deletes it before and
	/// after, so every test begins with a missing file and therefore with the default settings.
	/// </summary>
	private static readonly string Folder = Path.GetDirectoryName(typeof(Eita).Assembly.Location);
	private static readonly string SettingFile = Path.Combine(Folder, "Plugin_Eita.setting");
	/// <summary>
	/// Each file in this folder stands for one open window of the speech program: its name is the
	/// window title and its lines are what that window has spoke.
	/// </summary>
	private static readonly string WindowFolder = Path.Combine(Path.GetTempPath(), "plugin-eita-tests");

	private FormMain _Form;

	public PluginTests()
	{
		// xUnit builds a new instance for each test, so this runs before every test; deleting the
		// folder drops windows left over from an earlier run. Tests run one at a time because this
		// folder, the settings file, Console.Out and Pub.FormMain are all shared.
		Environment.SetEnvironmentVariable("USER32_STUB_DIR", WindowFolder);
		if (Directory.Exists(WindowFolder))
			Directory.Delete(WindowFolder, true);
		Directory.CreateDirectory(WindowFolder);
		File.Delete(SettingFile);
	}

	public void Dispose()
	{
		// A test may already have closed the form, and closing a form shown with Show disposes it,
		// so the check keeps End from running twice.
		if (_Form != null && !_Form.IsDisposed)
			_Form.Close();
		Directory.Delete(WindowFolder, true);
		File.Delete(SettingFile);
	}

	// Starts the host window, which loads the plug-in and begins it.
	private Eita Start()
	{
		// The constructor points Pub.FormMain at this new form, and Show raises OnLoad, which
		// loads and begins the plug-in. Single throws unless exactly one plug-in was found.
		_Form = new FormMain();
		_Form.Show();
		return (Eita)_Form.Plugins.Single();
	}

	private static void Open(string title)
	{
		// An empty file is an open window that has spoken nothing yet.
		File.WriteAllText(Path.Combine(WindowFolder, title), "");
	}

	// The lines the speech program's window has spoken.
	private static string[] Spoken(string title)
	{
		return File.ReadAllLines(Path.Combine(WindowFolder, title));
	}

	// Hands the text to the host as a talk task; returns what the host itself spoke.
	private string Talk(string text)
	{
		// The host's own speech goes to Console.Out, so the writer is swapped in and then restored
		// in finally, even when a handler throws. An empty result means the host cancelled or
		// skipped the text.
		TextWriter console = Console.Out;
		StringWriter host = new StringWriter();
		Console.SetOut(host);
		try
		{
			_Form.BC.AddTalkTask(text);
		}
		finally
		{
			Console.SetOut(console);
		}
		return host.ToString().Trim();
	}

	private static Eita.SettingFormData_Eita Settings(Eita plugin)
	{
		return (Eita.SettingFormData_Eita)plugin.SettingFormData;
	}

	[Fact]
	public void BeginAddsToolbarItemsAndEndRemovesThemAndSavesSettings()
	{
		Open("詠太11");
		Start();
		Assert.IsType<ToolStripSeparator>(Pub.ToolStrip.Items[0]);
		Assert.Equal("詠太読み上げデモ", Pub.ToolStrip.Items[1].ToolTipText);
		Assert.NotNull(Pub.ToolStrip.Items[1].Image);

		int items = -1;
		// OnFormClosed calls End before base.OnFormClosed raises FormClosed, so this count is
		// taken after the plug-in has ended.
		_Form.FormClosed += delegate { items = Pub.ToolStrip.Items.Count; };
		_Form.Close();
		Assert.Equal(0, items);
		Assert.True(File.Exists(SettingFile));
		// Once the plug-in has ended, prefixed text reaches the host unchanged and the window
		// receives nothing.
		Assert.Equal("e)あ", Talk("e)あ"));
		Assert.Empty(Spoken("詠太11"));
	}

	[Theory]
	[InlineData("詠太11", "アキラ 100 mid アキラです。ナレーターの仕事をしています。よろしくお願いいたします。")]
	[InlineData("詠太8", "みさき 100 mid みさきです。こんど、鷲宮神社にあそびにいきませんか?")]
	public void DemoButtonSpeaksTheSelectedVoicesLine(string title, string line)
	{
		Open(title);
		Start();
		Pub.ToolStrip.Items.OfType<ToolStripButton>().Single().PerformClick();
		Assert.Equal(new[] { line }, Spoken(title));
	}

	[Fact]
	public void PrefixedTextIsConvertedAndSpokenAndTheVoiceRestored()
	{
		Open("詠太11");
		Start();
		// These rules check that the host's conversions are applied. "１２３" is full-width and [0-9]
		// does not match it, so the expected "数" holds only if the text is folded to "123" first.
		_Form.BC.ReplaceWords.Add(new KeyValuePair<string, string>("世界", "せかい"));
		_Form.BC.RegexWords.Add(new KeyValuePair<string, string>("[0-9]+", "数"));

		bool cancelled = false;
		// This handler is added after the plug-in's handler, so it runs later and sees Cancel as
		// the plug-in left it.
		_Form.BC.TalkTaskStarted += (sender, args) => cancelled = args.Cancel;

		Assert.Equal("", Talk("m)こんにちは世界１２３"));
		Assert.True(cancelled);
		Assert.Equal("", Talk("e)あ"));
		Assert.Equal(new[] { "みさき 100 mid こんにちはせかい数", "アキラ 100 mid あ" }, Spoken("詠太11"));
	}

	[Fact]
	public void SettingsChangedOnTheGridAreSavedByEndAndReadByTheNextBegin()
	{
		// No window is open, so only the settings path runs: End saves what was set on the grid
		// object, and the next Begin reads it back.
		Eita plugin = Start();
		Assert.Equal(plugin.Name, Settings(plugin).Title);
		Settings(plugin).PBase.EitaAlways = true;
		_Form.Close();

		Assert.True(Settings(Start()).PBase.EitaAlways);
	}

	// Writes a settings file with auto-start on and the given program.
	private static void AutoStart(string program)
	{
		File.WriteAllText(SettingFile, "<Settings_Eita><EitaAutoStart>true</EitaAutoStart><EitaPathName>"
			+ program + "</EitaPathName></Settings_Eita>");
	}

	[Fact]
	public void AutoStartStartsTheSpeechProgramOnlyWhenNoWindowIsOpen()
	{
		AutoStart(Path.Combine(Folder, "..", "stubs", "speech", "JspVReader"));
		Start();
		for (int i = 0; i < 100 && !File.Exists(Path.Combine(WindowFolder, "詠太11")); i++)
			Thread.Sleep(50);
		Assert.Equal("", Talk("e)あ"));
		Assert.Equal(new[] { "アキラ 100 mid あ" }, Spoken("詠太11"));
		_Form.Close();
		File.Delete(Path.Combine(WindowFolder, "詠太11"));

		// With a window open nothing is started.
		Open("詠太8");
		Start();
		Thread.Sleep(1000);
		Assert.False(File.Exists(Path.Combine(WindowFolder, "詠太11")));
		_Form.Close();
		File.Delete(Path.Combine(WindowFolder, "詠太8"));

		// A path that is missing or empty leaves the plug-in begun without the program.
		foreach (string program in new[] { Path.Combine(WindowFolder, "missing"), "" })
		{
			AutoStart(program);
			Start();
			Open("詠太8");
			Assert.Equal("", Talk("e)あ"));
			_Form.Close();
			File.Delete(Path.Combine(WindowFolder, "詠太8"));
		}
	}

	[Theory]
	[InlineData("詠太8", "m)あ", "みさき")]
	[InlineData("詠太8", "SA)あ", "さやか")]
	[InlineData("詠太8", "a)あ", "翔")]
	[InlineData("詠太8", "sh)あ", "翔")]
	[InlineData("詠太8", "j)あ", "Julie")]
	[InlineData("詠太8", "r)t)あ", "みさき")]
	[InlineData("詠太5", "m)あ", "みさき")]
	[InlineData("詠太9", "m)あ", "みさき")]
	[InlineData("詠太10", "a)あ", "アキラ")]
	[InlineData("詠太10", "j)あ", "Julie")]
	[InlineData("詠太11", "sa)あ", "理沙")]
	[InlineData("詠太11", "J)あ", "Julie")]
	[InlineData("詠太11", "r)あ", "理沙")]
	[InlineData("詠太12", "e)t)あ", "たける")]
	public void EachPrefixPicksTheVoiceOfTheVersion(string title, string text, string voice)
	{
		Open(title);
		Start();
		Assert.Equal("", Talk(text));
		// A spoken line has the form voice, speed, tone, then the text.
		Assert.Equal(voice + " 100 mid あ", Spoken(title).Single());
	}

	[Theory]
	[InlineData(true, true, "あ", "")]
	[InlineData(false, true, "あ", "あ")]
	[InlineData(true, false, "m)あ", "m)あ")]
	public void TextGoesToTheSpeechProgramOnlyWhenAPrefixOrEitaAlwaysSendsItAndAWindowIsOpen(bool always, bool open, string text, string host)
	{
		// Row by row: EitaAlways with a window open sends plain text to the program; without
		// EitaAlways the host speaks it; with no window even prefixed text falls back to the host
		// unchanged.
		if (open)
			Open("詠太11");
		Settings(Start()).PBase.EitaAlways = always;
		Assert.Equal(host, Talk(text));
		if (open)
			Assert.Equal(host == "" ? 1 : 0, Spoken("詠太11").Length);
	}

	[Theory]
	[InlineData(80, 151, "60 high")]
	[InlineData(101, 74, "100 low")]
	[InlineData(103, 150, "103 mid")]
	[InlineData(250, 75, "250 mid")]
	public void HostSpeedAndToneAreCarriedOver(int speed, int tone, string expected)
	{
		Open("詠太11");
		Start();
		// The first talk uses tone 200, so a "mid" in the last line shows that the tone was set
		// again for the second talk.
		_Form.trackBarTone.Value = 200;
		Talk("e)あ");
		_Form.trackBarSpeed.Value = speed;
		_Form.trackBarTone.Value = tone;
		Talk("e)あ");
		Assert.Equal("アキラ " + expected + " あ", Spoken("詠太11").Last());
	}
}
