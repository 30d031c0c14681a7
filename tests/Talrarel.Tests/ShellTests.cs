/*
 * Tests ValidatedDouble. It takes valid text, rounds it to its format, rejects text outside the 0
 * to 10 range, and is marked invalid by a global error.
 */
using System.Globalization;
using System.Threading;
using Talrarel.UI.Utilities.Validation;
using Xunit;

namespace Talrarel.Tests
{
    public class ShellTests
    {
        [Fact]
        public void ValidatedDoubleTakesValidTextAndKeepsItsValueOnInvalidText()
        {
            var culture = Thread.CurrentThread.CurrentCulture;
            // The invariant culture makes "1.236" parse with a dot as the decimal separator.
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            try
            {
                var value = new ValidatedDouble("F2", true, 0.0, 10.0);

                value.Text = "1.236";
                Assert.True(value.IsValid);
                // The "F2" format rounds 1.236 to 1.24.
                Assert.Equal(1.24, value.Value);

                value.Text = "12";
                Assert.False(value.IsValidStandalone);
                // Invalid text leaves Value at the last valid number.
                Assert.Equal(1.24, value.Value);
                Assert.Equal(0.0, value.GetValueOrDefault(true));

                value.Text = "5";
                // A global error makes IsValid false even though the text on its own is valid.
                value.SetGlobalErrorMessage("min above max");
                Assert.True(value.IsValidStandalone);
                Assert.False(value.IsValid);
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }
    }
}
