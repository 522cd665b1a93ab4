/*
 * Checks that TextStyleManager.rtbAdd appends at the end of the box in the given style whatever is
 * selected, ending the text with a line break unless its last argument is false.
 */
using System.Drawing;
using System.Windows.Forms;
using ManagerTextStyle;
using Xunit;

// 004 TextStyleManager
[Collection("WinForms")]
public class ManagerTextStyleTests
{
    [Fact]
    public void RtbAddAppendsInTheStyle() => Ui.Run(() =>
    {
        var rtb = new RichTextBox();
        var tsm = new TextStyleManager(rtb);
        tsm.rtbAdd(rtb, "info", tsm.Info);
        rtb.Select(0, 4);
        tsm.rtbAdd(rtb, "plain", tsm.Default, false);
        // A caret inside the text must not change where the next text goes.
        rtb.Select(2, 0);
        tsm.rtbAdd(rtb, "error", tsm.Error, false);
        Assert.Equal("info\nplainerror", rtb.Text.Replace("\r", ""));
        rtb.Select(0, 4);
        Assert.Equal(Color.White, rtb.SelectionColor);
        Assert.True(rtb.SelectionFont.Bold);
        // Info keeps the box's own font size and only changes colour and weight.
        Assert.Equal(rtb.Font.Size, rtb.SelectionFont.Size);
        // The last ten characters are "plainerror"; the first five are the Default text.
        rtb.Select(rtb.Text.Length - 10, 5);
        Assert.False(rtb.SelectionFont.Bold);
        Assert.Equal(tsm.Default.SelectionColor, rtb.SelectionColor);
        rtb.Select(rtb.Text.Length - 5, 5);
        Assert.True(rtb.SelectionFont.Bold);
        Assert.Equal(Color.Yellow, rtb.SelectionColor);
    });
}
