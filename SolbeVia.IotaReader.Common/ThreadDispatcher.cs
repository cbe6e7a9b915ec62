using System;
using System.Threading;

namespace SolbeVia.IotaReader.Common
{
  /// <summary>
  /// Runs actions on the thread whose synchronization context was current when this was made (the
  /// UI thread); where there was none, the action runs directly on the calling thread.
  /// </summary>
  public class ThreadDispatcher : IThreadDispatcher
  {
    private readonly SynchronizationContext _context;

    public ThreadDispatcher()
    {
      _context = SynchronizationContext.Current;
    }

    public void Invoke(Action action)
    {
      if (_context == null || _context == SynchronizationContext.Current)
        action();
      else
        _context.Send(state => action(), null);
    }
  }
}
