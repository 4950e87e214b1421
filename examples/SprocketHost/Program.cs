// The agent service's part, and no more: it creates the message sprocket for a user and a
// provider and calls it as the service would.
using System;
using TordaFen.Agent.Sprocket;

namespace SprocketHost
{
	class Program
	{
		static void Log(int messageType, string message)
		{
			Console.WriteLine("[" + messageType + "] " + message);
		}

		static void Main(string[] args)
		{
			if (args.Length < 2)
			{
				Console.WriteLine("usage: SprocketHost.exe <user> <providerId> [args...]");
				return;
			}

			SSSupportMessage sprocket = new SSSupportMessage(new SSSprocket.LogHandler(Log), args[0], args[1]);

			sprocket.ClearTriggerRegistry();
			SSTriggerTypeCount counts = sprocket.InitTriggers();
			Console.WriteLine("Hotkey triggers: " + counts.HotkeyTypeCount);
			Console.WriteLine("Error dialog triggers: " + counts.ErrTypeCount);
			Console.WriteLine("Advanced triggers: " + counts.MsgTypeCount);

			if (sprocket.GetSlowFreq() == 0)
			{
				sprocket.ProcessContent(true);
				sprocket.SetWakeDate();
			}
			else
			{
				sprocket.ProcessContent(false);
			}

			if (args.Length > 2)
			{
				sprocket.RunMessageEvent(String.Join(" ", args, 2, args.Length - 2));
			}

			Console.WriteLine("Press Enter to exit.");
			Console.ReadLine();
		}
	}
}
