/*
 * Checks how custom-action messages are recognised: an array of exactly two strings whose first is
 * the error or info tag, with the number or text after it passed out.
 */
using Intel.Deployment.WindowsInstaller;
using Xunit;

namespace Intel.Deployment.Tests
{
    public class BootstrapperMessageTests
    {
        [Fact]
        public void CustomActionMessages_AreRecognisedByShape()
        {
            Assert.True(CustomActionProperties.IsSDFCustomActionError(new[] { "SDP_CustomActionError", "1603" }, out int error));
            Assert.Equal(1603, error);
            Assert.False(CustomActionProperties.IsSDFCustomActionError(new[] { "SDP_CustomActionInfo", "1603" }, out error));
            // A third element, a null array or the other tag each make the match fail, whatever
            // the second string holds.
            Assert.False(CustomActionProperties.IsSDFCustomActionError(new[] { "SDP_CustomActionError", "1603", "x" }, out error));
            Assert.False(CustomActionProperties.IsSDFCustomActionError(null, out error));

            Assert.True(CustomActionProperties.IsSDFCustomActionInfo(new[] { "SDP_CustomActionInfo", "3010" }, out int info));
            Assert.Equal(3010, info);
            // The int overload fails when the second string isn't a number, while the string
            // overload takes any text, though still only under the info tag.
            Assert.False(CustomActionProperties.IsSDFCustomActionInfo(new[] { "SDP_CustomActionInfo", "reboot" }, out info));
            Assert.True(CustomActionProperties.IsSDFCustomActionInfo(new[] { "SDP_CustomActionInfo", "reboot" }, out string text));
            Assert.Equal("reboot", text);
            Assert.False(CustomActionProperties.IsSDFCustomActionInfo(new[] { "SDP_CustomActionError", "reboot" }, out text));
        }
    }
}
