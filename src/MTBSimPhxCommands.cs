namespace ZENLELIO.MTB.Simulation
{
    /// <summary>
    /// Sub-command numbers of the Phx axis command; the hibernation variants, which need the
    /// axis locked, lie 0x10 above their plain ones.
    /// </summary>
    public enum MTBSimPhxCommands
    {
        MoveAbs = 0x01,
        MoveRel = 0x02,
        MoveManual = 0x03,
        GotoPos = 0x04,
        GetMaxRange = 0x05,
        GetTolerance = 0x06,
        Stop = 0x07,
        GetSIUnits = 0x08,
        RangeInSIUnits = 0x09,
        SetUpperHWStop = 0x0A,
        SetLowerHWStop = 0x0B,
        SetUpperSWLimit = 0x0C,
        SetLowerSWLimit = 0x0D,
        SetMeasuringOrigin = 0x0E,
        GetMeasuringPosition = 0x0F,
        MoveAbsHibernation = 0x11,
        MoveRelHibernation = 0x12,
        MoveManualHibernation = 0x13,
        SetWorkState = 0x14,
        SetVelocity = 0x15,
        SetAcceleration = 0x16,
        SetHandwheelState = 0x17,
        GetActualPosGUI = 0x18,
        SetWorkStateHibernation = 0x24,
        SetTriggerMode = 0x40,
        AddTriggerPos = 0x41,
        GetTriggerList = 0x42,
        ResetTriggerList = 0x43,
        GetNumTriggerList = 0x44,
        GetMaxNumTriggerList = 0x45,
        SelectNextTriggerPos = 0x46,
        SetSyncGenParams = 0x47,
        SelectNextSyncGenStep = 0x48,
        FocusStabilizerControl = 0xE0
    }

    /// <summary>
    /// Result codes of the Phx axis answers.
    /// </summary>
    public enum MTBSimAnswers
    {
        Ok = 0,
        UnknownParamType = 10,
        ValueIsOutOfRange = 12,
        ProcessCanceled = 17,
        AxisLocked = 20,
        AxisNotLocked = 35,
        SystemOffline = 66
    }

    /// <summary>
    /// Answer classes of the Phx axis.
    /// </summary>
    public static class MTBSimCanMessage
    {
        public enum MessageTypes
        {
            MSG_HELP = 0x05,
            MSG_EVENT = 0x07,
            MSG_PARAMS = 0x08,
            MSG_COMPLETE = 0x09
        }
    }
}
