/*
 * An ICommand that runs a given Action and asks a Func<bool> whether it may run, ignoring the
 * command parameter. Each instance registers itself with its view model when constructed, so the
 * view model's RefreshCanExecute can make every command raise CanExecuteChanged.
 */
using System;
using System.Windows.Input;

namespace ComicTool.Model
{
    public class DelegateCommand : ICommand
    {
        Action execute;
        Func<bool> canExecute;
        public event EventHandler CanExecuteChanged;

        public DelegateCommand(ViewModelBase vm, Action action) : this(vm, action, () => true) {}

        public DelegateCommand(ViewModelBase vm, Action action, Func<bool> canExecute)
        {
            vm.RegisterCommand(this);
            this.execute = action;
            this.canExecute = canExecute;
        }

        internal void UpdateCanExecute()
        {
            if (CanExecuteChanged != null)
            {
                CanExecuteChanged(this, new EventArgs());
            }
        }
        #region ICommand Members


        public bool CanExecute(object parameter)
        {
            return canExecute();
        }

        public void Execute(object parameter)
        {
            execute();
        }

        #endregion
    }
}
