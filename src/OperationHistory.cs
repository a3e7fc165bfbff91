/*
 * Collects the indented log lines of one operation, including nested child histories, and writes
 * them to the console as a single block. Lines holds both strings and child OperationHistory
 * objects, and ToString renders them in order. A child's lines therefore appear where CreateChild
 * was called, one tab deeper than its parent.
 */
#nullable disable
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;

namespace TalroNix.OnePassword
{
	internal sealed class OperationHistory
	{
		private readonly string Prefix;
		/// <summary>
		/// Child histories are stored as objects and rendered only in ToString, so lines added to a
		/// child after it is created still show in place.
		/// </summary>
		private readonly List<object> Lines = new List<object>();
		private readonly Stopwatch Timer = Stopwatch.StartNew();

		public OperationHistory(string operationName, string prefix = null)
		{
			if (operationName != null)
			{
				// Prefix is still null at this point, so the header carries only the caller's
				// prefix. Later lines gain one more tab from the assignment below.
				AddLine($"{prefix}> {operationName}");
			}

			Prefix = prefix + "\t";
		}
		public void AddLine(string text) => Lines.Add(Prefix + text);
		public void Add(string name, string text)
		{
			// Continuation lines are padded to sit under the text after "name: ". For example,
			// "error" gives the prefix plus seven spaces.
			var indent = "\n" + Prefix + new string(' ', name.Length + 2);
			AddLine($"{name}: {text?.Replace("\r", "").Replace("\n", indent)}");
		}
		public void Add(string name, long number) => AddLine($"{name}: {number:n0}");
		public void Add(string name, bool flag) => AddLine($"{name}: {flag}");
		public void Add(string name, TimeSpan time) => AddLine($"{name}: {time.TotalMilliseconds:n0}ms");
		public void Add(string name, Stopwatch stopwatch) => Add(name, stopwatch.Elapsed);
		public void Add(string name, JObject json, Formatting formatting = Formatting.Indented) => Add(name, json.ToString(formatting));
		public void Add(Exception ex) => Add("error", ex.ToString());
		public void Summary(string text)
		{
			// Keeps the first entry (the header, when an operation name was given) and replaces
			// the rest with the text. With one entry or none, nothing changes.
			if (Lines.Count > 1)
			{
				Lines.RemoveRange(1, Lines.Count - 1);
				AddLine(text);
			}
		}
		public void Flush(bool markTime = true)
		{
			if (markTime)
			{
				AddLine($"time: {Timer.ElapsedMilliseconds:n0}ms");
			}

			The.Console.Info(ToString());
			if (The.Console is IConsoleLogs logs)
			{
				logs.Flush();
			}
		}
		public OperationHistory CreateChild(string name)
		{
			var child = new OperationHistory(name, Prefix);
			Lines.Add(child);
			return child;
		}
		public override string ToString()
		{
			var builder = new StringBuilder();
			foreach (var line in Lines)
			{
				// Trailing newlines are trimmed because a rendered child already ends with one;
				// without this there would be blank lines.
				builder.AppendLine(line?.ToString().TrimEnd('\n', '\r'));
			}

			return builder.ToString();
		}
	}
}
