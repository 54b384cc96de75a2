// Stand-in for the host's UI framework (NorleZo.UI.Framework.Infrastructure and
// NorleZo.UI.Framework); not the real library, only the members this module uses.
using System;
using System.ComponentModel;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace NorleZo.UI.Framework.Infrastructure
{
    /// <summary>
    /// Base of the view models: property change notification and a one-time dispose.
    /// </summary>
    public abstract class ViewModelBase : INotifyPropertyChanged, IDisposable
    {
        private bool disposed;

        public event PropertyChangedEventHandler PropertyChanged;

        public void Dispose()
        {
            if (disposed)
            {
                return;
            }

            disposed = true;
            OnDispose();
        }

        protected virtual void OnDispose()
        {
        }

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>
    /// A command that runs a delegate; its state is requeried with WPF's CommandManager and on
    /// RaiseCanExecuteChanged, which may be called from any thread and is raised on the thread
    /// that created the command.
    /// </summary>
    public class RelayCommand : ICommand
    {
        private readonly Action execute;
        private readonly Func<bool> canExecute;
        private readonly Dispatcher dispatcher = Dispatcher.CurrentDispatcher;
        private event EventHandler canExecuteChanged;

        public RelayCommand(Action execute, Func<bool> canExecute = null)
        {
            this.execute = execute;
            this.canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged
        {
            add
            {
                CommandManager.RequerySuggested += value;
                canExecuteChanged += value;
            }
            remove
            {
                CommandManager.RequerySuggested -= value;
                canExecuteChanged -= value;
            }
        }

        public bool CanExecute(object parameter) => canExecute?.Invoke() ?? true;

        public void Execute(object parameter) => execute();

        public void RaiseCanExecuteChanged() => dispatcher.Invoke(() => canExecuteChanged?.Invoke(this, EventArgs.Empty));
    }

    /// <summary>
    /// A command that runs a delegate with its parameter; RaiseCanExecuteChanged as above.
    /// </summary>
    public class RelayCommand<T> : ICommand
    {
        private readonly Action<T> execute;
        private readonly Func<T, bool> canExecute;
        private readonly Dispatcher dispatcher = Dispatcher.CurrentDispatcher;
        private event EventHandler canExecuteChanged;

        public RelayCommand(Action<T> execute, Func<T, bool> canExecute = null)
        {
            this.execute = execute;
            this.canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged
        {
            add
            {
                CommandManager.RequerySuggested += value;
                canExecuteChanged += value;
            }
            remove
            {
                CommandManager.RequerySuggested -= value;
                canExecuteChanged -= value;
            }
        }

        public bool CanExecute(object parameter) => canExecute?.Invoke(convert(parameter)) ?? true;

        public void Execute(object parameter) => execute(convert(parameter));

        public void RaiseCanExecuteChanged() => dispatcher.Invoke(() => canExecuteChanged?.Invoke(this, EventArgs.Empty));

        private static T convert(object parameter) => parameter is T value ? value : default;
    }
}

namespace NorleZo.UI.Framework
{
    /// <summary>
    /// One entry of a context menu; entries are shown sorted by their order.
    /// </summary>
    public class MenuEntry
    {
        public MenuEntry(string header, ICommand command, ImageSource icon, bool isCheckable, int order)
        {
            Header = header;
            Command = command;
            Icon = icon;
            IsCheckable = isCheckable;
            Order = order;
        }

        public string Header { get; }

        public ICommand Command { get; }

        public ImageSource Icon { get; }

        public bool IsCheckable { get; }

        public int Order { get; }
    }
}

namespace NorleZo.UI.Framework.Cursors
{
    /// <summary>
    /// The host's own cursors, here mapped onto WPF's built-in ones.
    /// </summary>
    public static class Cursors
    {
        public static Cursor Connection => System.Windows.Input.Cursors.Cross;

        public static Cursor ConnectionNo => System.Windows.Input.Cursors.No;
    }
}

namespace NorleZo.UI.Framework.Services
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace NorleZo.UI.Util.Miscellaneous
{
    internal static class NamespacePlaceholder
    {
    }
}
