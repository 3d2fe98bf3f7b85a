/*
 * Pins the text SizeFormatter produces: units step by 1024, plain byte counts have no decimal,
 * larger units show one decimal, and deltas carry a sign.
 */
using System.Globalization;
using Xunit;

namespace CosmosScanner.Tests
{
    public class SizeFormatterTests
    {
        [Fact]
        public void Format_StepsUnitsOn1024_AndDeltaCarriesItsSign()
        {
            // Invariant culture makes the decimal separator a point, so the expected strings are
            // fixed.
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;

            Assert.Equal("0 Б", SizeFormatter.Format(0));
            Assert.Equal("1023 Б", SizeFormatter.Format(1023));
            Assert.Equal("1.0 КБ", SizeFormatter.Format(1024));
            Assert.Equal("1.5 МБ", SizeFormatter.Format(1536L * 1024));
            Assert.Equal("1.5 ГБ", SizeFormatter.Format(1536L * 1024 * 1024));
            Assert.Equal("2.0 ТБ", SizeFormatter.Format(2048L * 1024 * 1024 * 1024));

            Assert.Equal("+3.0 МБ", SizeFormatter.FormatSignedDelta(3L * 1024 * 1024));
            // A negative delta uses the Unicode minus sign rather than a hyphen, and zero gets no
            // sign.
            Assert.Equal("−512 Б", SizeFormatter.FormatSignedDelta(-512));
            Assert.Equal("0 Б", SizeFormatter.FormatSignedDelta(0));

            // Under ru-RU the separator becomes a comma, so Format follows the current culture.
            CultureInfo.CurrentCulture = new CultureInfo("ru-RU");
            Assert.Equal("1,5 ГБ", SizeFormatter.Format(1536L * 1024 * 1024));
        }
    }
}
