namespace Talrarel.UI.Utilities.D3.Ticks
{
    /// <summary>
    /// Ticks of an axis of counts (such as sample numbers): whole numbers only, at round steps.
    /// </summary>
    public class IntegerMajorTicksProvider : SensibleMajorTicksProvider
    {
        protected override double MinimumStep
        {
            get { return 1.0; }
        }
    }
}
