/*
 * Checks UpdateResponse.Parse. An Update element gives Available with its version and URL, and
 * "not available" in any case gives unavailable with a null Version. Any other element or text
 * gives null.
 */
using Calvirel.Hammer.UpdateProgram;
using Xunit;

namespace Calvirel.Hammer.UpdateProgram.Tests
{
    public class UpdateResponseTests
    {
        [Fact]
        public void ParseReadsAnUpdateNotAvailableOrNothing()
        {
            UpdateResponse update = UpdateResponse.Parse("<Update NewVersion=\"2.0.0.0\" URL=\"http://127.0.0.1/files/setup2.0.0.0.exe\"/>");
            Assert.True(update.Available);
            Assert.Equal("2.0.0.0", update.Version);
            Assert.Equal("http://127.0.0.1/files/setup2.0.0.0.exe", update.Url);

            UpdateResponse none = UpdateResponse.Parse("not available");
            Assert.False(none.Available);
            Assert.Null(none.Version);

            Assert.Null(UpdateResponse.Parse("<Other/>"));
            Assert.Null(UpdateResponse.Parse("Error 500"));
        }
    }
}
