using OopsSetup;
using Xunit;

public class HotkeyTests
{
    [Theory]
    [InlineData("^!+#Space", "Ctrl+Alt+Shift+Win+Space")] // each modifier gets its label
    [InlineData("~$<^F12", "Ctrl+F12")]                  // other prefix characters are skipped
    [InlineData("!a", "Alt+A")]                           // a one-character key is upper-cased
    [InlineData("+space", "Shift+space")]                 // a longer name stays as written
    public void LabelsModifiersThenKey(string hotkey, string label) =>
        Assert.Equal(label, Installer.HotkeyLabel(hotkey));
}
