/*
 * Checks that NativeOwner rejects bad child names and text it cannot store, using one shared zero
 * handle that is never released, so each case must fail on its input alone.
 */
using System;
using System.IO;
using System.Text;
using Microsoft.Win32.SafeHandles;
using Xunit;

public class NativeOwnerTests
{
    // The parent is never opened: both rules hold before any Windows call.
    private static readonly SafeFileHandle Unopened = new SafeFileHandle(IntPtr.Zero, false);

    /// <summary>
    /// Each name is empty, a dot entry, ends in a dot or space, or holds a separator, colon or NUL.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData(".")]
    [InlineData("..")]
    [InlineData("owner.")]
    [InlineData("owner ")]
    [InlineData("a\\owner")]
    [InlineData("a/owner")]
    [InlineData("owner:stream")]
    [InlineData("owner\0")]
    public void OpenChildRefusesWhatIsNotOneComponent(string name)
    {
        Assert.Throws<InvalidDataException>(() => NativeOwner.OpenChild(Unopened, name, false));
    }

    [Fact]
    public void CreateTextAndWriteRefuseRecordsTheyCannotStore()
    {
        // Both stores face the same two limits.
        foreach (Action<string> store in new Action<string>[] {
            text => NativeOwner.CreateText(Unopened, "owner", null, text),
            text => NativeOwner.Write(Unopened, ".core-owner.json", null, text) })
        {
            // 2049 characters of two bytes each: under 4096 characters, over 4096 bytes.
            Assert.Throws<InvalidDataException>(() => store(new string('\u00e9', 2049)));
            // A lone high surrogate has no UTF-8 form, so encoding must throw rather than
            // substitute.
            Assert.Throws<EncoderFallbackException>(() => store("pid \ud800"));
        }
    }
}
