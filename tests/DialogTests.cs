/*
 * Drives the SIGN and ACTIVATE_PIN dialogs headlessly. Each test starts a command without awaiting
 * it, lets the UI thread run until a dialog shows, fills the dialog in and clicks its buttons,
 * then awaits the result.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Newtonsoft.Json;
using RenvoDex.Cards;
using RenvoDex.Data;
using RenvoDex.Views;
using Xunit;

namespace RenvoDex.Tests;

/// <summary>SIGN and ACTIVATE_PIN with their dialogs, against the stand-in cards (slot 0 has PIN 123456, slot 1 none).</summary>
public class DialogTests
{
    private readonly Smartcard sc = new();
    private readonly BkuResp resp = new();
    private readonly Window owner = new();

    /// <summary>
    /// Dialogs opened by the commands are owned by this window, which is where Shown looks for
    /// them.
    /// </summary>
    public DialogTests() => owner.Show();

    private Task<bool> Run(string json) => JsonConvert.DeserializeObject<BaseCmd>(json, new BkuCmdConverter()).run(sc, resp, owner);

    private T Shown<T>() where T : Window
    {
        // Runs queued UI work so the pending command gets as far as showing its next dialog.
        Dispatcher.UIThread.RunJobs();
        return owner.OwnedWindows.OfType<T>().Last(w => w.IsVisible);
    }

    private static T Find<T>(Window w) => w.GetLogicalDescendants().OfType<T>().First();

    private static void Click(Window w, string text) =>
        w.GetLogicalDescendants().OfType<Button>().Single(b => (string)b.Content == text).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>
    /// No hashAlg is given; the test below verifies the result under SHA-256.
    /// </summary>
    private const string Sign = "{type:12,id:1,keyId:0,toBeSignedB64:['SGVsbG8='],refUrl:['https://example.org/doc']}";

    [AvaloniaFact]
    public async Task Sign_PicksACardAndSignsWithThePin()
    {
        // No card is selected, so the card picker comes first.
        Task<bool> run = Run(Sign);
        SelectCardsDlg select = Shown<SelectCardsDlg>();
        Find<ListBox>(select).SelectedIndex = 0;
        Click(select, "OK");
        BrowserViewer viewer = Shown<BrowserViewer>();
        Find<TextBox>(viewer).Text = "123456";
        Click(viewer, "Sign");
        Assert.True(await run);
        BkuRespSign answer = Assert.IsType<BkuRespSign>(Assert.Single(resp.responses));
        using var cert = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(answer.SigningCert));
        // The signature must verify under the returned certificate's public key as PKCS#1 v1.5
        // over the original bytes.
        Assert.True(cert.GetRSAPublicKey().VerifyData("Hello"u8.ToArray(), Convert.FromBase64String(answer.SignatureB64[0]),
            HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
    }

    [AvaloniaFact]
    public async Task Sign_WrongPinStaysOpen_CancelAndRelativeUrlFail()
    {
        sc.selectSlot(0);
        Task<bool> run = Run(Sign);
        BrowserViewer viewer = Shown<BrowserViewer>();
        Find<TextBox>(viewer).Text = "999999";
        Click(viewer, "Sign");
        // A wrong PIN keeps the dialog open and shows the card's retry count.
        Assert.True(viewer.IsVisible);
        Assert.Contains(viewer.GetLogicalDescendants().OfType<TextBlock>(), t => t.Text == "Wrong PIN, 2 tries left");
        Click(viewer, "Cancel");
        Assert.False(await run);
        // Cancel fails the command with statusCode 4.
        Assert.Equal((4, "Sign failed"), (resp.statusCode, resp.errorMsg));
        // A refUrl that isn't absolute fails the command without any dialog, as nothing here
        // answers one.
        Assert.False(await Run(Sign.Replace("https://example.org/doc", "doc.pdf")));
        Assert.Equal((4, "Error signing data"), (resp.statusCode, resp.errorMsg));
    }

    [AvaloniaFact]
    public async Task ActivatePin_OnANewCard_ThenRefused()
    {
        sc.selectSlot(1);
        foreach (bool accepted in new[] { true, false })
        {
            Task<bool> run = Run("{type:2,id:1}");
            PinDlg dlg = Shown<PinDlg>();
            Find<TextBox>(dlg).Text = "4321";
            Click(dlg, "OK");
            // The first activation is accepted and the second refused; only the first adds a
            // response.
            Assert.Equal(accepted, await run);
        }
        Assert.IsType<BkuRespActivatePin>(Assert.Single(resp.responses));
        Assert.Equal((6, "Activate PIN failed"), (resp.statusCode, resp.errorMsg));
        // The activated PIN then verifies and allows signing.
        Assert.True(sc.verifyPin("4321", out _));
        Assert.True(sc.sign(BKU_KEYID.SIG, "sha256", new byte[] { 1 }, out _));
    }
}
