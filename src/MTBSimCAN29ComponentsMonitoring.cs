namespace ZENLELIO.MTB.Simulation
{
    /// <summary>
    /// Whether a CAN29 component reports its position changes unsolicited.
    /// </summary>
    public enum CAN29ComponentsMonitoring
    {
        Off = 0,
        On = 1
    }

    /// <summary>
    /// Lock state bytes of a CAN29 changer (MTBSimCAN29ComponentsBase.m_LockState); any other
    /// value counts as locked.
    /// </summary>
    public static class ChangerLockState
    {
        public const byte Unlocked = 0;
    }
}
