/*
 * Tests the installer custom actions inside a temporary tree: the constructor points
 * XDG_CONFIG_HOME into a fresh random root and Dispose deletes it, so each test builds its own
 * terminal data folders under config/MetaQuotes/Terminal. DataFolder and Chosen set up the folder
 * and the combo box choice that ReadPathFromCombo and FindMT4ExePath read. The running-terminal
 * test calls ResolveMT4Path before FindMT4ExePath. Some tests start real processes (sleep, a shell
 * script, chmod), so they need a Unix-like host.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Microsoft.Deployment.WindowsInstaller;
using Xunit;

namespace CustomAction1.Tests
{
	// XDG_CONFIG_HOME, which Mono takes for %APPDATA%, is process-wide, so every test stays in this one class.
	public class CustomActionsTests : IDisposable
	{
		/// <summary>
		/// The icon expected in MT4ICON when none of the checked files exists in the install
		/// folder.
		/// </summary>
		private const string ShellIcon = @"%SystemRoot%\System32\SHELL32.dll,-13";
		/// <summary>
		/// A new random name for each test instance, so no test sees another's files.
		/// </summary>
		private readonly string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

		public CustomActionsTests()
		{
			Directory.CreateDirectory(root);
			Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(root, "config"));
		}

		public void Dispose()
		{
			Directory.Delete(root, true);
		}

		// Makes a terminal data folder, holding origin.txt when origin is given and MQL4/ when asked.
		private string DataFolder(string id, string origin, bool withMQL4)
		{
			// Built under the same config root that XDG_CONFIG_HOME points to, which is where
			// ResolveMT4Path is expected to find these folders.
			string dir = Path.Combine(root, "config", "MetaQuotes", "Terminal", id);
			Directory.CreateDirectory(withMQL4 ? Path.Combine(dir, "MQL4") : dir);
			if(origin!=null)
			{
				File.WriteAllText(Path.Combine(dir, "origin.txt"), origin);
			}
			return dir;
		}

		private static Session Chosen(string dataFolder)
		{
			Session session = new Session();
			// The chosen value is the data folder plus a backslash and MQL4, the same form the
			// listing test expects after each "|".
			session["COMBOBOX_1_PROP"] = dataFolder + @"\MQL4";
			return session;
		}

		[Fact]
		public void ResolveMT4PathListsFoldersHoldingOriginAndMQL4()
		{
			Session none = new Session();
			Assert.Equal(ActionResult.Success, CustomActions.ResolveMT4Path(none));
			// With no data folders, the combo data holds only the property name and a trailing
			// separator.
			Assert.Equal("COMBOBOX_1_PROP|", none["AI_COMBOBOX_DATA"]);

			string a = DataFolder("A", @"C:\MT4 A", true);
			string b = DataFolder("B", @"C:\MT4 B", true);
			DataFolder("NoOrigin", null, true);
			DataFolder("NoMQL4", @"C:\MT4 C", false);
			Session session = new Session();

			Assert.Equal(ActionResult.Success, CustomActions.ResolveMT4Path(session));

			string data = session["AI_COMBOBOX_DATA"];
			Assert.StartsWith("COMBOBOX_1_PROP|", data);
			Assert.Contains("|" + a + @"\MQL4#C:\MT4 A|", data);
			Assert.Contains("|" + b + @"\MQL4#C:\MT4 B|", data);
			// Only A and B qualify, which gives four fields: the property name, two entries, and
			// the empty piece after the last "|". Folders lacking origin.txt or MQL4 are left out.
			Assert.Equal(4, data.Split('|').Length);
		}

		[Fact]
		public void ReadPathFromComboSetsDirNameAndPreferredIcon()
		{
			string install = Path.Combine(root, "MT4 Demo");
			Directory.CreateDirectory(install);
			// Written with a backslash, so the expected MT4ICON paths are built from this string
			// and not from the real directory path.
			string origin = root + @"\MT4 Demo";
			Session session = Chosen(DataFolder("A", origin, true));

			CustomActions.ReadPathFromCombo(session);
			Assert.Equal(session["COMBOBOX_1_PROP"], session["MT4DIR"]);
			Assert.Equal("MT4 Demo", session["MT4NAME"]);
			Assert.Equal(ShellIcon, session["MT4ICON"]);
			// After each file is added the icon switches to it, so terminal.ico wins over
			// terminal.exe, and terminal.exe wins over terminal64.exe.
			foreach(string file in new[] { "terminal64.exe", "terminal.exe", "terminal.ico" })
			{
				File.WriteAllText(Path.Combine(install, file), "");
				CustomActions.ReadPathFromCombo(session);
				Assert.Equal(origin + @"\" + file, session["MT4ICON"]);
			}
		}

		[Fact]
		public void FindMT4ExePathDefaultsToTerminalExeWhenNoneRuns()
		{
			Session session = Chosen(DataFolder("A", @"C:\MT4", true));

			CustomActions.FindMT4ExePath(session);

			Assert.Equal(@"C:\MT4\terminal.exe", session["MT4EXEPATH"]);
			Assert.Equal("", session["TEXT_1_PROP_1"]);
			Assert.Equal("", session["TEXT_1_PROP_2"]);
			Assert.Equal("", session["TEXT_1_PROP_3"]);
		}

		[Fact]
		public void RunningTerminalIsTaggedAndItsFileTaken()
		{
			string install = Path.Combine(root, "MT4");
			Directory.CreateDirectory(install);
			string terminal = Path.Combine(install, "terminal");
			// The copied sleep binary runs as "terminal" from the install folder, so it shows up
			// as a running terminal there.
			File.Copy("/bin/sleep", terminal);
			Session session = Chosen(DataFolder("A", install, true));
			Process running = Process.Start(new ProcessStartInfo(terminal, "30") { UseShellExecute = false });
			try
			{
				CustomActions.ResolveMT4Path(session);
				CustomActions.FindMT4ExePath(session);
			}
			finally
			{
				running.Kill();
				running.WaitForExit();
			}
			// A running terminal's combo label gains a suffix in parentheses after the install
			// path.
			Assert.Contains("#" + install + " (", session["AI_COMBOBOX_DATA"]);
			Assert.Equal(terminal, session["MT4EXEPATH"]);
			Assert.Equal("Terminal is running", session["TEXT_1_PROP_1"]);
		}

		[Fact]
		public void OpenRestartMT4StartsTheTerminalOnlyWhenChecked()
		{
			string marker = Path.Combine(root, "started");
			string script = Path.Combine(root, "terminal.exe");
			File.WriteAllText(script, "#!/bin/sh\ntouch '" + marker + "'\n");
			Process.Start("chmod", "+x '" + script + "'").WaitForExit();
			Session session = new Session();

			// Another value starts nothing: a missing file would make the start throw.
			session["MT4EXEPATH"] = Path.Combine(root, "missing");
			session["CHECKBOX_1_PROP"] = "checkbox";
			CustomActions.OpenRestartMT4(session);

			session["MT4EXEPATH"] = script;
			// Only this exact casing starts the terminal.
			session["CHECKBOX_1_PROP"] = "CheckBox";
			CustomActions.OpenRestartMT4(session);
			// The start is not awaited, so the test polls for the marker for up to about five
			// seconds (50 × 100 ms).
			for(int i=0; i<50 && !File.Exists(marker); i++)
			{
				Thread.Sleep(100);
			}
			Assert.True(File.Exists(marker));
		}

		[Fact]
		public void FormatMT4CaptionKeepsTextBeforeFirstHyphen()
		{
			// Everything before the first hyphen is kept, including the trailing space. Text
			// without a hyphen comes back whole.
			Assert.Equal("123 ", CustomActions.FormatMT4Caption("123 - Demo - Account"));
			Assert.Equal("Demo", CustomActions.FormatMT4Caption("Demo"));
		}

		[Fact]
		public void ChosenFolderWithoutOriginKeepsDefaultNameAndShellIcon()
		{
			Session session = Chosen(DataFolder("A", null, true));

			CustomActions.ReadPathFromCombo(session);

			Assert.Equal("MetaTrader4", session["MT4NAME"]);
			Assert.Equal(ShellIcon, session["MT4ICON"]);
		}
	}
}
