using GalaSoft.MvvmLight;

namespace SolbeVia.IotaReader.Common
{
  /// <summary>
  /// Base of the view models: change notification by expression and by name comes from MvvmLight,
  /// and IsBusy is the flag the views bind their busy indicators to.
  /// </summary>
  public class MVVMObject : ObservableObject
  {
    private bool _isBusy;

    public bool IsBusy
    {
      get { return _isBusy; }
      set
      {
        _isBusy = value;
        RaisePropertyChanged(() => IsBusy);
      }
    }
  }
}
