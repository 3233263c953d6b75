// Stand-in for Cinch's SimpleCommand<T1,T2> (the Cinch MVVM framework, which no package registry
// serves): an ICommand built from a can-execute test on T1 and an action on T2.
using System;
using System.Windows.Input;

namespace Cinch
{
    public class SimpleCommand<T1, T2> : ICommand
    {
        private readonly Func<T1, bool> canExecuteMethod;
        private readonly Action<T2> executeMethod;

        public SimpleCommand(Func<T1, bool> canExecuteMethod, Action<T2> executeMethod)
        {
            this.canExecuteMethod = canExecuteMethod;
            this.executeMethod = executeMethod;
        }

        public event EventHandler CanExecuteChanged { add { } remove { } }

        public bool CanExecute(T1 parameter)
        {
            return canExecuteMethod == null || canExecuteMethod(parameter);
        }

        public void Execute(T2 parameter)
        {
            if (CanExecute(parameter is T1 value ? value : default(T1)))
                executeMethod?.Invoke(parameter);
        }

        bool ICommand.CanExecute(object parameter)
        {
            return CanExecute((T1)parameter);
        }

        void ICommand.Execute(object parameter)
        {
            Execute((T2)parameter);
        }
    }
}
