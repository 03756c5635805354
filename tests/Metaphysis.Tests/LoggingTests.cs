/*
 * Checks how MessageRecord.Example maps importance levels to Importance and ImportanceID, and that
 * Verbosity values act as bit masks over MessageImportance values.
 */
using Metaphysis.Logging;
using Xunit;

namespace Metaphysis.Tests
{
    public class LoggingTests
    {
        [Fact]
        public void RecordIdFollowsTheLevelsBit()
        {
            MessageRecord regular = MessageRecord.Example(MessageImportance.Regular);
            MessageRecord high = MessageRecord.Example(MessageImportance.High);
            MessageRecord abort = MessageRecord.Example(MessageImportance.AbortRenderProcess);
            // A record made from Regular reports Notice, and its ID is 0, while High gives 2 and
            // AbortRenderProcess gives 3.
            Assert.Equal(MessageImportance.Notice, regular.Importance);
            Assert.Equal(0, regular.ImportanceID);
            Assert.Equal(2, high.ImportanceID);
            Assert.Equal(3, abort.ImportanceID);
            Assert.StartsWith("Example - importance: ", high.Text);
        }

        [Fact]
        public void DebugVerbosityPassesEveryLevel()
        {
            // A level passes a verbosity when their bits overlap: Debug shares a bit with each
            // level tried here, while Default shares none with Info.
            foreach (MessageImportance level in new[] { MessageImportance.Debug, MessageImportance.Medium, MessageImportance.Critical })
                Assert.NotEqual(0, (int)Verbosity.Debug & (int)level);
            Assert.Equal(0, (int)Verbosity.Default & (int)MessageImportance.Info);
        }
    }
}
