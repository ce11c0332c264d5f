/*
 * Base view model that raises PropertyChanged by name and keeps every DelegateCommand built for
 * it. One RefreshCanExecute call makes each of those commands raise CanExecuteChanged again.
 */
using System.Collections.Generic;
using System.ComponentModel;

namespace ComicTool.Model
{
    public abstract class ViewModelBase : INotifyPropertyChanged
    {
        List<DelegateCommand> commands = new List<DelegateCommand>();
        
        public event PropertyChangedEventHandler PropertyChanged;

        internal void RegisterCommand(DelegateCommand command)
        {
            commands.Add(command);
        }

        internal void RefreshCanExecute()
        {
            commands.ForEach(c => c.UpdateCanExecute());
        }

        protected void OnPropertyChanged(string property)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(property));
            }
        }


    }
}
