/*
 * An immutable pairing of a title with an asynchronous action to run later. The constructor
 * rejects a null title or a null action with ArgumentNullException.
 */
using System;
using System.Threading.Tasks;

namespace TalroNix.OnePassword.ObjectModel
{
    public sealed class Command
    {
        public Command(string title, Func<Task> actionAsync)
        {
            Title = title ?? throw new ArgumentNullException(nameof(title));
            ActionAsync = actionAsync ?? throw new ArgumentNullException(nameof(actionAsync));
        }

        public string Title { get; }
        public Func<Task> ActionAsync { get; }
    }
}
