// A stand-in for the Windows Installer host, which these machines lack: it holds the session's
// properties in memory and writes its log and each property set to the console.
using System;
using System.Collections.Generic;

namespace Microsoft.Deployment.WindowsInstaller
{
	[AttributeUsage(AttributeTargets.Method)]
	public sealed class CustomActionAttribute : Attribute
	{
	}

	public enum ActionResult
	{
		Success
	}

	public class Session
	{
		private readonly Dictionary<string, string> properties = new Dictionary<string, string>();

		public string this[string property]
		{
			get
			{
				string value;
				return properties.TryGetValue(property, out value) ? value : "";
			}
			set
			{
				properties[property] = value;
				Console.WriteLine(property + " = " + value);
			}
		}

		public void Log(string msg)
		{
			Console.WriteLine(msg);
		}
	}
}
