/*
 * Opens a console window on a dedicated background thread and runs a loop that dispatches each
 * typed word to a public static method of ConsoleCommands, matched by name without regard to case.
 * Show starts the thread only when none is alive. The thread attaches to the parent process
 * console or allocates its own, and runs the loop until input ends. It then detaches and clears
 * the thread field, so a later Show can start a new one.
 */
using TalroNix.OnePassword.WinApi;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace TalroNix.OnePassword.Console
{
	internal static class ConsoleManager
	{
		private static Thread ConsoleThread;

		/// <summary>
		/// Set by every Show call and never cleared here.
		/// </summary>
		public static bool IsUsed { get; private set; }

		public static void Show()
		{
			IsUsed = true;

			if (ConsoleThread?.IsAlive ?? false) return;

			ConsoleThread = new Thread(ConsoleThreadProc)
			{
				IsBackground = true,
				Name = "Console",
				Priority = ThreadPriority.BelowNormal
			};
			ConsoleThread.Start();
		}

		private static void ConsoleThreadProc()
		{
			try
			{
				// With -1 the thread attaches to the parent's console; failing that, any current
				// console is freed first, since a process holds only one, and a new one is
				// allocated.
				if (!Kernel32.AttachConsole(-1))
				{
					if (!Kernel32.FreeConsole())
					{
						The.Logger.LogError("Failed to free a console!");
					}

					if (!Kernel32.AllocConsole())
					{
						The.Logger.LogError("Failed to allocate a console!");
						return;
					}
				}
				else
				{
					The.Logger.LogWarning("attached to parent process console");
				}

				// Ctrl+C is cancelled so that it cannot end the whole process.
				System.Console.CancelKeyPress += Console_CancelKeyPress;

				try
				{
					RunConsole();
				}
				finally
				{
					System.Console.CancelKeyPress -= Console_CancelKeyPress;
					Kernel32.FreeConsole();
				}
			}
			catch (Exception ex)
			{
				The.Logger.LogError(ex, "");
			}
			finally
			{
				ConsoleThread = null;
			}
		}

		private static void RunConsole()
		{
			ConsoleCommands.About();

			var commands = typeof(ConsoleCommands)
				.GetTypeInfo()
				.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Static | BindingFlags.Public)
				.ToDictionary(x => x.Name, StringComparer.OrdinalIgnoreCase);

			while (true)
			{
				var line = System.Console.ReadLine();

				if (line == null) break;

				line = line.Trim();

				var spaceIndex = line.IndexOf(' ');
				// Only the first word counts and any arguments are dropped, so "help me" is
				// treated as "help".
				if (spaceIndex >= 0) line = line.Remove(spaceIndex);

				if (line.Length == 0) continue;

				if (line == "?" || "help".Equals(line, StringComparison.OrdinalIgnoreCase))
				{
					foreach (var method in commands.Values.OrderBy(x => x.Name))
					{
						System.Console.WriteLine($"\t{method.Name}");
					}

					System.Console.WriteLine();
				}
				else if (commands.TryGetValue(line, out var commandMethod))
				{
					commandMethod.Invoke(null, new object[] { });
				}
				else
				{
					System.Console.WriteLine("Command is not recognized.");
				}
			}
		}

		static void Console_CancelKeyPress(object sender, ConsoleCancelEventArgs e) => e.Cancel = true;
	}
}
