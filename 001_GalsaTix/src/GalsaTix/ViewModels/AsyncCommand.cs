using System;
using System.Threading.Tasks;

namespace GalsaTix.ViewModels
{
    /// <summary>
    /// A DelegateCommand whose execute runs off the UI thread.
    /// </summary>
    public class AsyncCommand : DelegateCommand
    {
        public AsyncCommand(Action<object> execute, Predicate<object> canExecute)
            : base(execute, canExecute)
        {
        }

        public override void Execute(object parameter)
        {
            Task.Run(() => base.Execute(parameter));
        }
    }
}
