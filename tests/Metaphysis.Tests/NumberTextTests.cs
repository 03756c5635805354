/*
 * Checks that Helpers reads and writes numbers with a dot while the thread culture is de-DE, whose
 * own decimal separator is a comma.
 */
using System.Globalization;
using System.Threading;
using Metaphysis.Core;
using Xunit;

namespace Metaphysis.Tests
{
    public class NumberTextTests
    {
        // Flame files always carry a dot, whatever the machine's culture.
        [Fact]
        public void FileNumbersKeepTheDotUnderACommaCulture()
        {
            CultureInfo before = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                Assert.Equal(-1.25, Helpers.LocaleStringToDouble("-1.25"));
                Assert.Equal("-1.25", Helpers.ScalarToString(-1.25));
                // Text that is not a number gives NaN instead of throwing.
                Assert.True(double.IsNaN(Helpers.LocaleStringToDouble("coefs")));
            }
            finally
            {
                // The culture is restored in finally, so a failed assertion cannot leave de-DE set
                // for later tests on this thread.
                Thread.CurrentThread.CurrentCulture = before;
            }
        }
    }
}
