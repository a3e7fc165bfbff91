/*
 * Keeps an in-memory console of log lines on its own STA dispatcher thread, writes them in batches
 * to a daily HTML log file, and shows them in a window. Writers on any thread call Post, which
 * adds the line to Lines on the console dispatcher and, unless the line is secret, calls Require.
 * ExecuteAsync appends every line from SavedLines onward to the file for the current UTC date,
 * prunes old logs at most every two hours, completes any pending FlushTask, and trims Lines once
 * more than 5000 have been counted.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace TalroNix.OnePassword
{
	internal sealed class ConsoleThread : BackgroundThread, IConsoleContent, IConsoleWriter, IConsoleLogs, IConsoleWindow
	{
		public ObservableCollection<ConsoleLine> Lines { get; } = new ObservableCollection<ConsoleLine>();

		/// <summary>
		/// Console thread's dispatcher; Lines is added to, trimmed and shown through it.
		/// </summary>
		private readonly Dispatcher Dispatcher;

		private DateTimeOffset LastLogsCleanup = DateTimeOffset.MinValue;
		private int IsCleaningLogs;

		/// <summary>
		/// Index of the first line in Lines not yet written to the log file.
		/// </summary>
		private int SavedLines;
		private TaskCompletionSource<bool> FlushTask;

		private ConsoleWindow Instance;

		public static ConsoleThread Start()
		{
			Dispatcher consoleDispatcher = null;
			// Lets Start block until the new thread has captured its dispatcher, so the
			// constructor never receives the initial null.
			var traceDispatcherReady = new ManualResetEvent(false);

			var consoleThread = new Thread(() =>
			{
				consoleDispatcher = Dispatcher.CurrentDispatcher;
				traceDispatcherReady.Set();
				Dispatcher.Run();
			})
			{
				IsBackground = true,
				Name = "Console Thread",
			};

			consoleThread.SetApartmentState(ApartmentState.STA);
			consoleThread.Start();

			// Wait for the trace dispatcher to be obtained
			traceDispatcherReady.WaitOne();
			return new ConsoleThread(consoleDispatcher);
		}

		private ConsoleThread(Dispatcher dispatcher)
		{
			this.Dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
		}

		protected override async Task ExecuteAsync()
		{
			// Waits 40 ms before reading Lines, so lines posted in that time go into the same
			// write.
			await Task.Delay(40);

			var logFileName = GetLogFileName(DateTimeOffset.UtcNow);
			// Snapshot of the count; lines added during this pass are written on a later pass.
			var newSavedLines = Lines.Count;
			var sb = new StringBuilder();

			for (var i = SavedLines; i < newSavedLines; i++)
			{
				var line = Lines[i];
				if (line.Type == ConsoleLineType.Secret)
					continue;// Make sure the secret lines are never logged

				var type = "I";
				string css = null;
				switch (line.Type)
				{
					case ConsoleLineType.Warning: type = "W"; css = "w"; break;
					case ConsoleLineType.Error: type = "E"; css = "e"; break;
					case ConsoleLineType.Secret: type = "S"; break;
					case ConsoleLineType.Info:
					default: break;
				}

				sb.AppendLine($"<tr class=\"{css}\"><td>{type}</td><td title=\"{line.Timestamp:u}\">{line.Ms}</td><td title=\"{line.ThreadName}\">{line.ThreadId}</td><td>{WebUtility.HtmlEncode(line.Content?.ToString() ?? "")}</td></tr>\n");
			}
			SavedLines = newSavedLines;

			if (sb.Length > 0)
			{
				try
				{
					Directory.CreateDirectory(LogsFolder);

					// The table header and uptime row go only at the start of a new day's file.
					if (!File.Exists(logFileName))
						sb.Insert(0, "<table>\n<tr><th>Type</th><th>Time</th><th>Thread</th><th>Message</th></tr>" + $"<tr><td>I</td><td></td><td>{Thread.CurrentThread.Name}</td><td>System Uptime: {DiagnosticsWriter.GetSystemUpTime()}</td></tr>");

					File.AppendAllText(logFileName, sb.ToString());
				}
				catch (IOException) { /* Ignore the error */ }
			}

			// Only one pass runs the cleanup at a time; a pass that finds the flag set skips
			// cleanup.
			if (Interlocked.CompareExchange(ref IsCleaningLogs, 1, 0) == 0)
			{
				var now = DateTimeOffset.Now;
				try
				{
					// LastLogsCleanup starts at MinValue, so the first pass always cleans up.
					if (now - LastLogsCleanup > TimeSpan.FromHours(2))
					{
						LastLogsCleanup = now;
						CleanupLogs();
					}
				}
				catch (UnauthorizedAccessException) { }
				catch (IOException) { }
				finally
				{
					IsCleaningLogs = 0;
				}
			}

			FlushTask?.TrySetResult(true);

			if (newSavedLines > 5000)
			{
				await Dispatcher.InvokeAsync((Action)(() =>
				{
					// Removes only the snapshotted lines, from the end backwards; with 5003
					// counted and 5005 present by then, the last 2 remain at indexes 0 and 1.
					for (var i = newSavedLines - 1; i >= 0; i--)
						Lines.RemoveAt(i);
				}));
				SavedLines = 0;
			}
		}

		private static string GetLogFileName(DateTimeOffset dateTimeOffset) => Path.Combine(LogsFolder, $"{dateTimeOffset:yyyy-MM-dd}.log");

		public void Clear()
		{
			Lines.Clear();
			SavedLines = 0;
		}

		public static string LogsFolder => Environment.ExpandEnvironmentVariables(@"%localappdata%\1password\logs");

		public void CleanupLogs()
		{
			var operation = new OperationHistory("cleaning logs", null);
			var preserve = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			var now = DateTimeOffset.UtcNow;
			// Keeps today's UTC file and the previous six, matched against enumerated paths
			// because both are built from LogsFolder.
			for (var i = 0; i < 7; i++)
				preserve.Add(GetLogFileName(now.AddDays(-i)));

			var deleted = 0;

			Directory.CreateDirectory(LogsFolder);
			var dataFolder = Environment.ExpandEnvironmentVariables(@"%localappdata%\1password\data");
			Directory.CreateDirectory(dataFolder);
			// Every .log file in the data folder is deleted, whatever its date.
			foreach (var file in Directory.EnumerateFiles(LogsFolder, "*.log").Where(file => !preserve.Contains(file)).Concat(Directory.EnumerateFiles(dataFolder, "*.log")).ToList())
			{
				try
				{
					File.Delete(file);
					deleted++;
				}
				catch (UnauthorizedAccessException) { }
				catch (IOException) { }
			}

			operation.Add("deleted files", (long)deleted);

			// The operation history is flushed only when something was deleted.
			if (deleted != 0)
				operation.Flush(true);
		}

		IEnumerable<string> IConsoleLogs.GetLogPaths()
		{
			return Directory.EnumerateFiles(LogsFolder, "*.log");
		}

		void IConsoleLogs.Flush()
		{
			Require();
		}

		void IConsoleLogs.FlushAndWait()
		{
			var t = new TaskCompletionSource<bool>();
			FlushTask = t;
			Require();

			// Blocks for at most 10 seconds; ExecuteAsync completes the source after its write and
			// cleanup.
			t.Task.Wait(10 * 1000);
		}

		void IConsoleWriter.Info(object line) => Post(ConsoleLineType.Info, line);
		void IConsoleWriter.Warning(object line) => Post(ConsoleLineType.Warning, line);
		void IConsoleWriter.Error(object line) => Post(ConsoleLineType.Error, line);
		void IConsoleWriter.Secret(object line) => Post(ConsoleLineType.Secret, line);

		private void Post(ConsoleLineType consoleLineType, object content)
		{
			// Thread details are taken here because the lambda below runs on the console thread.
			var t = Thread.CurrentThread;
			var threadId = t.ManagedThreadId;
			var threadName = t.Name ??
				(t.IsThreadPoolThread ? "Thread Pool" :
				t.IsBackground ? "Background Thread" : null);

			Dispatcher.InvokeAsync(() =>
			{
				Lines.Add(new ConsoleLine(consoleLineType, content, threadId, threadName));
				// Secret lines are kept for display but do not call Require, and ExecuteAsync
				// skips them when writing.
				if (consoleLineType != ConsoleLineType.Secret)
					Require();
			}, DispatcherPriority.Background);
		}

		void IConsoleWindow.ShowWindow()
		{
			Dispatcher.BeginInvoke(DispatcherPriority.Background, (Action)(() =>
			{
				if (Instance == null)
				{
					Instance = new ConsoleWindow(this);
					// Clearing Instance on close makes the next call build a new window; Activate
					// runs on every call.
					Instance.Closed += (_, __) => Instance = null;
					Instance.Show();
				}
				Instance.Activate();
			}));
		}
	}

	internal sealed class ConsoleLine
	{
		public ConsoleLineType Type { get; }
		public DateTimeOffset Timestamp { get; } = DateTimeOffset.Now;
		public object Content { get; }

		public int ThreadId { get; }
		public string ThreadName { get; }

		/// <summary>
		/// Elapsed time since this class was first used, e.g. 1234.5 ms gives "1,235ms" in a
		/// culture that groups with commas.
		/// </summary>
		public string Ms => $"{(Timestamp - AppStartTime).TotalMilliseconds:n0}ms";

		public ConsoleLine(ConsoleLineType type, object content, int threadId, string threadName)
		{
			this.Type = type;
			this.Content = content;
			this.ThreadId = threadId;
			this.ThreadName = threadName;
		}

		private static readonly DateTimeOffset AppStartTime = DateTimeOffset.Now;

		public const string CsvHeader = "Type\tTimestamp\tAt\tThread name\tThread id\tMessage";

		public override string ToString()
		{
			var type = "I";
			switch (Type)
			{
				case ConsoleLineType.Warning: type = "W"; break;
				case ConsoleLineType.Error: type = "E"; break;
				case ConsoleLineType.Secret: type = "S"; break;
				case ConsoleLineType.Info:
				default: break;
			}
			// Tab-separated row matching CsvHeader, with the content quoted and inner quotes
			// doubled, so say "hi" becomes "say ""hi""".
			return $"{type}\t{Timestamp:u}\t{Ms}\t{ThreadName}\t{ThreadId}\t\"{Content?.ToString().Replace("\"", "\"\"")}\"";
		}
	}
}
