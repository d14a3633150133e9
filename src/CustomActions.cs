/*
 * Windows Installer custom actions that find MetaTrader 4 data folders under the user's roaming
 * AppData and pass everything through session properties. ResolveMT4Path fills AI_COMBOBOX_DATA
 * with one entry per valid data folder, tagging folders whose terminal is running.
 * ReadPathFromCombo and FindMT4ExePath read the chosen COMBOBOX_1_PROP and derive the name, icon,
 * executable path and notice texts. OpenRestartMT4 launches the path held in MT4EXEPATH, which
 * among these actions only FindMT4ExePath sets.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.VisualBasic;

namespace CustomAction1
{
	public class CustomActions
	{
		[CustomAction]
		public static ActionResult ResolveMT4Path(Session session)
		{
			session.Log("Searching for MT4 installations");
			string appDir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\MetaQuotes\Terminal";
			string comboData="";

			// Maps each running executable's full path to its caption; Dictionary.Add throws
			// ArgumentException if two processes report the same path, and nothing here catches
			// it.
			Dictionary<string,string> captionDict = new Dictionary<string,string>();

			// Matches on process name without extension, so only processes named "terminal" are
			// seen, not "terminal64".
			Process[] MTProcs = Process.GetProcessesByName("terminal");
			for(int procInd=0; procInd<MTProcs.Length; procInd++)
			{
				Process p = MTProcs[procInd];
				if(p.MainWindowTitle.Trim()=="")
				{
					captionDict.Add(p.Modules[0].FileName,"MetaTrader + MetaEditor");
				}
				else
				{
					// FormatMT4Caption keeps the text before the first '-', so "Account - Server"
					// becomes "Account " with its trailing space.
					captionDict.Add(p.Modules[0].FileName,FormatMT4Caption(p.MainWindowTitle));
				}
			}
			// Only data folders holding both origin.txt and an MQL4 subfolder are listed;
			// origin.txt holds the terminal's install directory.
			// With no Terminal folder none is listed.
			if(CustomAction1.My.MyProject.Computer.FileSystem.DirectoryExists(appDir))
			{
				foreach(string terminalDir in CustomAction1.My.MyProject.Computer.FileSystem.GetDirectories(appDir))
				{
					string originpath = terminalDir + @"\origin.txt";
					if(CustomAction1.My.MyProject.Computer.FileSystem.FileExists(originpath))
					{
						if(CustomAction1.My.MyProject.Computer.FileSystem.DirectoryExists(terminalDir + @"\MQL4"))
						{
							// Trim drops the line break, so the origin can be matched inside
							// executable paths and shown.
							string originStr = CustomAction1.My.MyProject.Computer.FileSystem.ReadAllText(originpath).Trim();
							string descStr = "";
							foreach(KeyValuePair<string, string> kvp in captionDict)
							{
								string modulefilename = kvp.Key;
								// A folder is tagged as running when the running executable's full
								// path contains its origin text, compared case-insensitively; the
								// first match wins.
								// In that path the origin text must be followed by a separator.
								if(Strings.InStr(modulefilename, originStr + System.IO.Path.DirectorySeparatorChar, CompareMethod.Text)>0)
								{
									descStr = " (" + kvp.Value + ")";
									break;
								}
							}
							// Each entry is "<data folder>\MQL4#<origin><caption>|", e.g.
							// "D\MQL4#C:\MT4 (Account )|" for a running terminal; every entry, the
							// last included, ends in '|'.
							comboData = comboData + terminalDir + @"\MQL4" + "#" + originStr + descStr + "|";
						}
					}
				}
			}
			// The property name and a '|' come before the entries; with no folders found only
			// "COMBOBOX_1_PROP|" is stored.
			session["AI_COMBOBOX_DATA"] = "COMBOBOX_1_PROP|" + comboData;
			return ActionResult.Success;
		}

		[CustomAction]
		public static ActionResult ReadPathFromCombo(Session session)
		{
			session.Log("Begin CustomAction2");
			string ComboPath = session["COMBOBOX_1_PROP"];
			session["TEXT_2_PROP"] = ComboPath;
			session["MT4DIR"] = ComboPath;
			session["MT4NAME"] = "MetaTrader4";
			string actualComboPath = "";
			try
			{
				// Replace strips every "\MQL4" in the value, case-sensitively, to get back the
				// data folder holding origin.txt.
				string inipath = ComboPath.Replace(@"\MQL4","") + @"\origin.txt";
				actualComboPath = CustomAction1.My.MyProject.Computer.FileSystem.ReadAllText(inipath).Trim();
				// Takes the last backslash segment of the install directory, e.g. "C:\Program
				// Files\MetaTrader 4" gives "MetaTrader 4"; an origin ending in '\' gives an empty
				// name.
				string strMT4name = actualComboPath.Trim().Split('\\')[actualComboPath.Trim().Split('\\').Length-1].Trim();
				session["MT4NAME"] = strMT4name;
			}
			catch(Exception)
			{
				session["MT4NAME"] = "MetaTrader4";
			}
			try
			{
				// Icon sources are tried in order: terminal.ico, terminal.exe, terminal64.exe,
				// then a fixed shell32 resource reference.
				if(CustomAction1.My.MyProject.Computer.FileSystem.FileExists(actualComboPath + @"\terminal.ico"))
				{
					session["MT4ICON"] = actualComboPath + @"\terminal.ico";
				}
				else if(CustomAction1.My.MyProject.Computer.FileSystem.FileExists(actualComboPath + @"\terminal.exe"))
				{
					session["MT4ICON"] = actualComboPath + @"\terminal.exe";
				}
				else if(CustomAction1.My.MyProject.Computer.FileSystem.FileExists(actualComboPath + @"\terminal64.exe"))
				{
					session["MT4ICON"] = actualComboPath + @"\terminal64.exe";
				}
				else
				{
					session["MT4ICON"] = @"%SystemRoot%\System32\SHELL32.dll,-13";
				}
			}
			catch(Exception)
			{
				session["MT4ICON"] = @"%SystemRoot%\System32\SHELL32.dll,-13";
			}
			return ActionResult.Success;
		}

		[CustomAction]
		public static ActionResult FindMT4ExePath(Session session)
		{
			session.Log("serching MetaTrader path");
			string mt4exepath="";
			Dictionary<string,string> captionDict = new Dictionary<string,string>();

			Process[] MTProcs = Process.GetProcessesByName("terminal");
			for(int procInd=0; procInd<MTProcs.Length; procInd++)
			{
				Process p = MTProcs[procInd];
				if(p.MainWindowTitle.Trim()=="")
				{
					captionDict.Add(p.Modules[0].FileName,"MetaTrader + MetaEditor");
				}
				else
				{
					captionDict.Add(p.Modules[0].FileName,FormatMT4Caption(p.MainWindowTitle));
				}
			}
			string selectedmt4caption = "";
			string mt4dir = session["COMBOBOX_1_PROP"].Replace(@"\MQL4","");
			string originpath = mt4dir + @"\origin.txt";
			if(CustomAction1.My.MyProject.Computer.FileSystem.FileExists(originpath))
			{
				if(CustomAction1.My.MyProject.Computer.FileSystem.DirectoryExists(mt4dir + @"\MQL4"))
				{
					string originStr = CustomAction1.My.MyProject.Computer.FileSystem.ReadAllText(originpath).Trim();
					// Without a running match the executable defaults to terminal.exe in the
					// install directory.
					mt4exepath = originStr + @"\terminal.exe";
					foreach(KeyValuePair<string, string> kvp in captionDict)
					{
						string modulefilename = kvp.Key;
						if(Strings.InStr(modulefilename, originStr + System.IO.Path.DirectorySeparatorChar, CompareMethod.Text)>0)
						{
							selectedmt4caption = kvp.Value;
							// A running match replaces the default with the running process's own
							// executable path.
							mt4exepath = modulefilename;
							break;
						}
					}
				}
			}
			// Stays empty when the chosen folder lacks origin.txt or MQL4.
			session["MT4EXEPATH"] = mt4exepath;
			// The running-terminal texts are set only when a running terminal matched the chosen
			// folder; otherwise the three notice texts are cleared.
			// So is MT4INSTALLTXT.
			if(selectedmt4caption!="")
			{
				session["MT4INSTALLTXT"] = "Terminal is currently open: \r\n" + selectedmt4caption;
				session["MT4OPENTXT"] = "Open terminal :" + selectedmt4caption;
				session["TEXT_1_PROP_1"] = "Terminal is running";
				session["TEXT_1_PROP_2"] = selectedmt4caption;
				session["TEXT_1_PROP_3"] = "Active copies of MetaTrader may need to be restarted for the changes to appear in the Navigator. or right click on the 'Navigator' window then click 'Refresh' to view the installed files.";
			}
			else
			{
				session["MT4INSTALLTXT"] = "";
				session["TEXT_1_PROP_1"] = "";
				session["TEXT_1_PROP_2"] = "";
				session["TEXT_1_PROP_3"] = "";
				// The caption is empty on this branch, so the text is just "Open terminal :".
				session["MT4OPENTXT"] = "Open terminal :" + selectedmt4caption;
			}
			return ActionResult.Success;
		}

		[CustomAction]
		public static ActionResult OpenRestartMT4(Session session)
		{
			session.Log("Opening/Restarting MT4 installations");
			string isOpen = session["CHECKBOX_1_PROP"];
			// Only the exact value "CheckBox" launches the terminal; any other value, empty
			// included, does nothing.
			if(isOpen=="CheckBox")
			{
				ProcessStartInfo startInfo = new ProcessStartInfo();
				startInfo.FileName = session["MT4EXEPATH"];
				Process.Start(startInfo);
			}
			return ActionResult.Success;
		}

		public static string FormatMT4Caption(string cap)
		{
			string result;
			try
			{
				// Split never throws on a non-null string and returns the whole caption when it
				// has no '-'; only a null caption reaches the catch, which returns null.
				result = cap.Split('-')[0];
			}
			catch(Exception)
			{
				result = cap;
			}
			return result;
		}

		public CustomActions()
		{
		}
	}
}
