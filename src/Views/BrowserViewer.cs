/*
 * Closing with true leaves one base64 signature per ToBeSignedB64 item in sigList, in order, and
 * the key's certificate in signingCertB64. A failed attempt shows a message and keeps the dialog
 * open for another try.
 */
using System;
using System.Collections.Generic;
using Avalonia.Controls;
using RenvoDex.Cards;
using RenvoDex.Data;

namespace RenvoDex.Views;

/// <summary>Shows what is to be signed (the command's RefUrl entries) and signs it with the PIN given.</summary>
public class BrowserViewer : DialogBase
{
    public List<string> sigList = new();
    public string signingCertB64;

    public BrowserViewer(BkuCmdSign cmd, Smartcard sc)
    {
        TextBox pin = new() { PasswordChar = '*', Watermark = "PIN" };
        TextBlock message = new();
        Layout("Sign", new Control[] { new ItemsControl { ItemsSource = cmd.RefUrl }, pin, message },
            ("Sign", () => message.Text = Sign(cmd, sc, pin.Text ?? "")),
            ("Cancel", () => Close(false)));
    }

    private string Sign(BkuCmdSign cmd, Smartcard sc, string pin)
    {
        if (!sc.verifyPin(pin, out string sw))
        {
            // Maps the status word to a message, e.g. 63C2 gives sw[3] = '2' and "Wrong PIN, 2
            // tries left".
            return sw switch
            {
                "6983" => "The PIN is blocked",
                "6984" => "The PIN is not activated yet",
                _ when sw?.StartsWith("63C") == true => $"Wrong PIN, {sw[3]} tries left",
                _ => $"The card refused the PIN ({sw})",
            };
        }
        // Cleared so that a retry after a partial failure doesn't keep earlier signatures.
        sigList.Clear();
        try
        {
            foreach (string data in cmd.ToBeSignedB64)
            {
                if (!sc.sign((BKU_KEYID)cmd.KeyId, cmd.HashAlg, Convert.FromBase64String(data), out byte[] signature))
                {
                    return "The card did not sign";
                }
                sigList.Add(Convert.ToBase64String(signature));
            }
        }
        catch (Exception ex)
        {
            // Exceptions, e.g. from base64 that doesn't decode, become the message shown.
            return ex.Message;
        }
        sc.getCertificate((BKU_KEYID)cmd.KeyId, out signingCertB64);
        Close(true);
        return "";
    }
}
