/*
 * Awaits tasks while keeping at most degreeOfParallelism pending: when the batch is full it waits
 * for any to finish, removes every completed one, then keeps enumerating. Lazily created tasks
 * thus start only as room frees; results come in completion-detection order, not input order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace TalroNix.OnePassword.Framework {
	public static class TaskExtensions {
		public static async Task<List<T>> RunAllAsync<T>( this IEnumerable<Task<T>> tasks, int degreeOfParallelism= 20 ) {
			var results= new List<T>();
			var batch= new List<Task<T>>();
			foreach( Task<T> task in tasks ) {
				batch.Add( task);
				if( batch.Count < degreeOfParallelism ) continue;
				await Task.WhenAny(batch);
				// Walks backward so RemoveAt doesn't shift entries not yet checked.
				for( int i= batch.Count-1; i >= 0; --i ) {
					if( batch[i].IsCompleted ) {
						results.Add( batch[i].Result );
						batch.RemoveAt(i);
					}
				}
			}
			await Task.WhenAll(batch);
			results.AddRange( batch.Select((task)=>task.Result));
			return results;
		}
		public static async Task RunAllAsync( this IEnumerable<Task> tasks, int degreeOfParallelism= 20 ) {
			var batch= new List<Task>();
			foreach( Task task in tasks ) {
				batch.Add( task);
				if( batch.Count < degreeOfParallelism ) continue;
				await Task.WhenAny(batch);
				for( int i= batch.Count-1; i >= 0; --i ) {
					if( batch[i].IsCompleted ) {
						await batch[i];
						batch.RemoveAt(i);
					}
				}
			}
			await Task.WhenAll(batch);
		}
	}
}
