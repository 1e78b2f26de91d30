using ZENLELIO.MTB.MicControl;

namespace ZENLELIO.MTB.Simulation
{
    /// <summary>
    /// encapsulates the logic of WSB500 stage device
    /// </summary>
    public class MTBSimWSB500Axis : MTBSimITKStageAxis
    {

        /// <summary>
        /// Initializes a new instance of the <see cref="MTBSimWSB500Axis"/> class.
        /// </summary>
        /// <param name="CSBase">The cs base.</param>
        /// <param name="CanID">The can ID.</param>
        /// <param name="Motorization">The motorization.</param>
        /// <param name="MinPos">The min pos.</param>
        /// <param name="MaxPos">The max pos.</param>
        /// <param name="TypicalDeviation">The typical deviation.</param>
        /// <param name="MaxDeviation">The max deviation.</param>
        public MTBSimWSB500Axis(MTBSimBaseCan29 CSBase, string CanID, string Motorization, int MinPos, int MaxPos, int TypicalDeviation, int MaxDeviation)
            : base(CSBase, CanID, Motorization, MinPos, MaxPos, TypicalDeviation, MaxDeviation)
        {
            // These limits are assigned again after the base constructor ran.
            m_MaxPos = MaxPos;
            m_MinPos = MinPos;
        }


    }
}
