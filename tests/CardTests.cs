/*
 * Tests each card command through the converter against the attached readers, checking the
 * recorded response or the error status. xUnit builds a new instance per test, so each test starts
 * with an unselected Smartcard and an empty BkuResp.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Newtonsoft.Json;
using RenvoDex.Cards;
using RenvoDex.Data;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RenvoDex.Tests;

/// <summary>The card commands against the stand-in cards: slot 0 with PIN and IdLink, slot 1 a new card.</summary>
public class CardTests
{
    private readonly Smartcard sc = new();
    private readonly BkuResp resp = new();

    private Task<bool> Run(string json) => JsonConvert.DeserializeObject<BaseCmd>(json, new BkuCmdConverter()).run(sc, resp, null);

    private T Answer<T>() => Assert.IsType<T>(Assert.Single(resp.responses));

    /// <summary>
    /// A failed card command leaves statusCode 6 and its message, and adds no response.
    /// </summary>
    private void AssertError(string errorMsg) => Assert.Equal((6, errorMsg), (resp.statusCode, resp.errorMsg));

    [Fact]
    public async Task ReadAllCards_ListsBothCards()
    {
        Assert.True(await Run("{type:5,id:1}"));
        var slots = Answer<BkuRespReadAllCards>().slots;
        Assert.Equal(2, slots.Count);
        Assert.Equal("Virtual PCD 00 01", slots[1].label);
        Assert.All(slots, s => Assert.Matches("^[0-9A-F]{16}$", s.chipId));
        Assert.NotEqual(slots[0].serial, slots[1].serial);
    }

    [Fact]
    public async Task SelectSlot_DeselectSlot_AndANoCardSlot()
    {
        Assert.True(await Run("{type:11,id:1,slotId:1}"));
        Assert.True(sc.IsSelected);
        Assert.True(await Run("{type:3,id:2}"));
        Assert.False(sc.IsSelected);
        // Slot 5 is past the reader list, so selecting fails.
        Assert.False(await Run("{type:11,id:3,slotId:5}"));
        AssertError("Error selecting slot");
    }

    [Fact]
    public async Task ResetCard_AnswersTheAtr()
    {
        sc.selectSlot(0);
        Assert.True(await Run("{type:10,id:1}"));
        Assert.StartsWith("3BD218008131FE58C9", Answer<BkuRespResetCard>().atr);
    }

    [Fact]
    public async Task ReadChipId_AndNoCardSelected()
    {
        // Nothing is selected yet on this fresh Smartcard.
        Assert.False(await Run("{type:6,id:1}"));
        AssertError("No card selected");
        sc.selectSlot(0);
        Assert.True(await Run("{type:6,id:2}"));
        BkuRespReadChipId chip = Answer<BkuRespReadChipId>();
        Assert.Matches("^[0-9A-F]{16}$", chip.chipId);
        Assert.Equal((int)BKU_CHIP_TYPE.CARDOS5, chip.chipType);
    }

    [Fact]
    public async Task ReadCertificate_SignatureAndEncryptionKeys()
    {
        sc.selectSlot(0);
        Assert.True(await Run("{type:7,id:1,keyId:0}"));
        Assert.True(await Run("{type:7,id:2,keyId:1}"));
        // keyId 0 and 1 read different certificates, compared by serial number.
        var certs = resp.responses.ConvertAll(r => X509CertificateLoader.LoadCertificate(Convert.FromBase64String(((BkuRespReadCertificate)r).certificate)));
        Assert.NotEqual(certs[0].SerialNumber, certs[1].SerialNumber);
    }

    [Fact]
    public async Task ReadIdLink_AndACardWithout()
    {
        sc.selectSlot(0);
        Assert.True(await Run("{type:8,id:1}"));
        // The path climbs from the test output folder to the expected file in the source tree.
        Assert.Equal(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "../../../../stubs/idlink.txt")),
            Convert.FromBase64String(Answer<BkuRespReadIdLink>().idLink));
        sc.selectSlot(1);
        // The card in slot 1 has no IdLink to read.
        Assert.False(await Run("{type:8,id:2}"));
        AssertError("Read IdLink failed");
    }

    [Fact]
    public async Task Apdu_RunsEachAndStopsAtAnUnexpectedSw()
    {
        sc.selectSlot(0);
        // The select with no Le answers no data and 9000; the read with Le 00 answers the chip id
        // as 16 hex digits; the empty expectedSW accepts any status.
        Assert.True(await Run("{type:1,id:1,apdus:[{cmd:'00A4020C022F02',expectedSW:'9000'},{cmd:'00B0000000',expectedSW:''}]}"));
        var results = Answer<BkuRespApdu>().results;
        Assert.Equal(("", "9000"), (results[0].result, results[0].sw));
        Assert.Matches("^[0-9A-F]{16}$", results[1].result);
        // The first select succeeds but the second misses its expected 9000, which fails the whole
        // command.
        Assert.False(await Run("{type:1,id:2,apdus:[{cmd:'00A4020C025000',expectedSW:'9000'},{cmd:'00A4020C027777',expectedSW:'9000'}]}"));
        AssertError("Error running APDU");
    }
}
