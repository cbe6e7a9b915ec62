/*
 * Adapts delegates to ICommand for the views' bindings. DelegateCommand runs a parameterless
 * action and can be gated by an optional predicate. The two generic commands cast the binding
 * parameter to T and always report that they can run.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace SolbeVia.IotaReader.Common
{
  public class DelegateCommand : ICommand
  {
    private readonly Action _execute;
    private readonly Func<bool> _canExecute;

    public DelegateCommand(Action execute, Func<bool> canExecute = null)
    {
      _execute = execute;
      _canExecute = canExecute;
    }

    public event EventHandler CanExecuteChanged;

    public bool CanExecute(object parameter)
    {
      // With no predicate the command is always enabled. When there is one, it is asked again on
      // each call, so its answer may change between calls.
      return _canExecute == null || _canExecute();
    }

    public void Execute(object parameter)
    {
      _execute();
    }
  }

  public class DelegateCommand<T> : ICommand
  {
    private readonly Action<T> _execute;

    public DelegateCommand(Action<T> execute)
    {
      _execute = execute;
    }

    public event EventHandler CanExecuteChanged;

    public bool CanExecute(object parameter)
    {
      return true;
    }

    public void Execute(object parameter)
    {
      // The cast throws when the parameter is not a T, and a null parameter throws for a
      // value-type T.
      _execute((T)parameter);
    }
  }

  /// <summary>
  /// Starts the task and returns at once; the task itself reports its outcome.
  /// </summary>
  public class AsyncDelegateCommand<T> : ICommand
  {
    private readonly Func<T, Task> _execute;

    public AsyncDelegateCommand(Func<T, Task> execute)
    {
      _execute = execute;
    }

    public event EventHandler CanExecuteChanged;

    public bool CanExecute(object parameter)
    {
      return true;
    }

    public void Execute(object parameter)
    {
      // The returned task is not awaited, so an exception inside it never reaches the caller of
      // Execute.
      _execute((T)parameter);
    }
  }
}
