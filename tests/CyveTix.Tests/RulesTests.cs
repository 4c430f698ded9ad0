/*
 * Table-driven checks on two pure helpers: how ChatPrefix.Submit routes a chat line with the "/s "
 * channel prefix, and the StatsWindow rect string round trip.
 */
using Xunit;

namespace CyveTix.Tests
{
    // The pure rules the chat and stats jobs rest on.
    public class RulesTests
    {
        /// <summary>
        /// Each row gives the typed text, the chatter value, whether the line is swallowed, and the
        /// expected Remember value. The whisper row expects null, and the upper-case "/S hi" row
        /// expects the same result as lower case.
        /// </summary>
        [Theory]
        [InlineData("/s", null, true, true)]
        [InlineData("/S hi", null, false, true)]
        [InlineData("/w bob hi", null, false, null)]
        [InlineData("hello", null, false, false)]
        [InlineData("hello", "s ", false, true)]
        public void SubmitRoutesAndRemembersTheChannel(string text, string chatter, bool swallowed, bool? remember)
        {
            var route = ChatPrefix.Submit(text, true, chatter, "/s ");
            Assert.Equal((swallowed, remember), (route.Action == ChatPrefix.RouteAction.Swallow, route.Remember));
        }

        [Fact]
        public void SavedStatsRectNeedsFourNumbers()
        {
            // Format then TryParse must give back all four floats unchanged, including fractions
            // and negatives.
            Assert.True(StatsWindow.TryParse(StatsWindow.Format(1.5f, -2f, 420f, 520f), out float x, out float y, out float w, out float h));
            Assert.Equal((1.5f, -2f, 420f, 520f), (x, y, w, h));
            // Three fields, or a field that is not a number, makes the parse fail.
            Assert.False(StatsWindow.TryParse("1|2|3", out _, out _, out _, out _));
            Assert.False(StatsWindow.TryParse("1|2|x|4", out _, out _, out _, out _));
        }
    }
}
