using Avalonia.Controls;

namespace RenvoDex.Views;

/// <summary>Asks for a new PIN; closes with it, or with null when cancelled.</summary>
public class PinDlg : DialogBase
{
    public PinDlg()
    {
        TextBox pin = new() { PasswordChar = '*', Watermark = "New PIN" };
        Layout("Activate PIN", new Control[] { pin }, ("OK", () => Close(pin.Text ?? "")), ("Cancel", () => Close(null)));
    }
}
