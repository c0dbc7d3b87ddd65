/*
 * Lets code await a Unity AsyncOperation by completing a task from its completed event.
 */
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using UnityEngine;

namespace sPEAKer.Scripts
{
    public static class TaskExtensions
    {
        public static TaskAwaiter GetAwaiter(this AsyncOperation asyncOp)
        {
            var tcs = new TaskCompletionSource<object>();
            asyncOp.completed += _ => tcs.TrySetResult(null);
            // Casting to the non-generic Task means await yields no result.
            return ((Task)tcs.Task).GetAwaiter();
        }
    }
}
