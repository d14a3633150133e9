// An example start: it does the installer dialog's part, which Windows Installer does not do here.
// Usage: Example.exe ENTRY [CHECKBOX_1_PROP], where ENTRY numbers the combo box entry to choose (1 = the first).
using Microsoft.Deployment.WindowsInstaller;
using CustomAction1;

namespace Example
{
	public static class Program
	{
		public static void Main(string[] args)
		{
			Session session = new Session();
			CustomActions.ResolveMT4Path(session);
			// "PROPERTY|value#label|value#label|": the first field names the property that receives the chosen value.
			string[] fields = session["AI_COMBOBOX_DATA"].Split('|');
			session[fields[0]] = fields[int.Parse(args[0])].Split('#')[0];
			CustomActions.ReadPathFromCombo(session);
			CustomActions.FindMT4ExePath(session);
			if(args.Length>1)
			{
				session["CHECKBOX_1_PROP"] = args[1];
			}
			CustomActions.OpenRestartMT4(session);
		}
	}
}
