namespace ZENLELIO.MTB.Simulation
{
    /// <summary>
    /// Error codes the simulated stage axes answer with.
    /// </summary>
    public static class MTBSimConst
    {
        public const short ERR_PARAMETER_OUT_OF_RANGE = 10;
        public const short ERR_CMD_NOT_POSSIBLE = 11;
    }
}
