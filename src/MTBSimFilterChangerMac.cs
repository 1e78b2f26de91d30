namespace ZENLELIO.MTB.Simulation
{
  /// <summary>
  /// Filter wheel of the controller. The filter module finds it among the device's components by
  /// FilterwheelIndex (1 or 2), links it with InitFromModule and asks it for busy and stop.
  /// </summary>
  public class MTBSimFilterChangerMac : MTBSimMacComponent_Ludl
  {
    private int filterwheelIndex;
    private MTBSimFilterModuleMac filterModule;

    public MTBSimFilterChangerMac(MTBSimDeviceMac CSDeviceMac, int filterwheelIndex)
      : base(CSDeviceMac)
    {
      this.filterwheelIndex = filterwheelIndex;
    }

    public int FilterwheelIndex
    {
      get { return filterwheelIndex; }
    }

    public void InitFromModule(MTBSimFilterModuleMac filterModule)
    {
      this.filterModule = filterModule;
    }

    /// <summary>
    /// The wheel simulates no move of its own, so it is never busy.
    /// </summary>
    public override bool IsBusy()
    {
      return false;
    }

    public void Stop()
    {
    }
  }
}
