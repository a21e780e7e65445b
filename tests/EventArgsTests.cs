/*
 * Checks that StatusChangeEventArgs turns its numeric type code into a ToolTipIcon.
 */
using System.Windows.Forms;
using Xunit;

namespace Leaf.WebClient.Tests
{
    public class EventArgsTests
    {
        [Fact]
        public void StatusChangeMapsTypeCodeToIcon()
        {
            Assert.Equal(ToolTipIcon.Info, new StatusChangeEventArgs(0, "t", "x").Type);
            Assert.Equal(ToolTipIcon.Warning, new StatusChangeEventArgs(1, "t", "x").Type);
            // The four-argument constructor maps codes the same way as the three-argument one: 2
            // gives Error.
            Assert.Equal(ToolTipIcon.Error, new StatusChangeEventArgs(2, "t", "x", "c").Type);
            // A code with no icon, 7 here, gives None instead of throwing.
            Assert.Equal(ToolTipIcon.None, new StatusChangeEventArgs(7, "t", "x").Type);
        }
    }
}
