using Microsoft.VisualBasic.Devices;

namespace CustomAction1.My
{
	// The "My" namespace that the Visual Basic compiler generates; the actions use only its Computer.
	internal static class MyProject
	{
		internal static readonly ServerComputer Computer = new ServerComputer();
	}
}
