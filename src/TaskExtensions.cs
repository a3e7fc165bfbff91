/*
 * Awaits a sequence of tasks while holding at most a set number pending at once, pulling from the
 * sequence lazily so tasks created during enumeration start only when a slot frees.
 */
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace TalroNix.OnePassword
{
	public static class TaskExtensions
	{
		/// <summary>
		/// Results come back in completion batches, not input order: finished tasks are gathered
		/// scanning from the end, and the remainder is appended in batch order; with the default of
		/// 20, the 20th task pulled triggers the first wait.
		/// </summary>
		public static async Task<List<T>> RunAllAsync<T>(this IEnumerable<Task<T>> tasks, int degreeOfParallelism = 20)
		{
			var results = new List<T>();
			var batch = new List<Task<T>>();

			foreach (var task in tasks)
			{
				batch.Add(task);

				if (batch.Count >= degreeOfParallelism)
				{
					await Task.WhenAny(batch);

					// Walks backwards so RemoveAt does not shift indices still to be visited.
					for (int i = (batch.Count - 1); i >= 0; --i)
					{
						if (batch[i].IsCompleted)
						{
							// Reading Result of a faulted task throws AggregateException, which
							// ends the whole run and discards the results gathered so far.
							results.Add(batch[i].Result);
							batch.RemoveAt(i);
						}
					}
				}
			}

			await Task.WhenAll(batch);
			results.AddRange(batch.Select(task => task.Result));

			return results;
		}

		public static async Task RunAllAsync(this IEnumerable<Task> tasks, int degreeOfParallelism = 20)
		{
			var batch = new List<Task>();

			foreach (var task in tasks)
			{
				batch.Add(task);

				if (batch.Count >= degreeOfParallelism)
				{
					await Task.WhenAny(batch);

					for (int i = (batch.Count - 1); i >= 0; --i)
					{
						if (batch[i].IsCompleted)
						{
							// Awaiting the already-finished task rethrows its exception at once,
							// before any further tasks are pulled.
							await batch[i];
							batch.RemoveAt(i);
						}
					}
				}
			}

			await Task.WhenAll(batch);
		}
	}
}
