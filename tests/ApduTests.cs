/*
 * Unit tests of the APDU command and response types and of the command converter, with no card
 * involved.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using RenvoDex.Cards;
using RenvoDex.Data;
using Xunit;

namespace RenvoDex.Tests;

public class ApduTests
{
    [Fact]
    public void ApduCmd_ParsesPrintsAndSetsData()
    {
        ApduCmd cmd = ApduCmd.fromHexString("00a4020c022f0200");
        Assert.Equal(new byte[] { 0x2F, 0x02 }, cmd.data);
        Assert.Equal(2, cmd.lcInt());
        // A trailing Le byte of 00 reads as 256.
        Assert.Equal(256, cmd.leInt());
        cmd.assertEqual("00a4020c022f0200");
        cmd.setData("C000C1");
        // setData recomputes Lc, here 03 for three bytes, and keeps Le; the text comes out
        // uppercase.
        Assert.Equal("00A4020C03C000C100", cmd.ToString());
        Assert.Throws<Exception>(() => cmd.assertEqual("00A4020C022F0200"));
        ApduCmd readFour = ApduCmd.fromHexString("00B0000004");
        // With no data, the last byte is Le: Lc 0 and Le 4.
        Assert.Equal((0, 4), (readFour.lcInt(), readFour.leInt()));
    }

    [Fact]
    public void ApduResp_ChecksStatusAndSmSignature()
    {
        ApduResp resp = new() { responseCode = new byte[] { 0x90, 0x00 }, data = Util.HexStr2BinData("990290008E080102030405060708") };
        Assert.True(resp.isOK());
        Assert.True(resp.isExpectedResponse("9000"));
        Assert.False(resp.isExpectedResponse("6A82"));
        // A status that isn't hex is simply unequal, not an error.
        Assert.False(resp.isExpectedResponse("90ZZ"));
        // checkSmSig matches the data's last eight bytes and refuses a value that differs in one
        // byte.
        Assert.True(resp.checkSmSig("0102030405060708"));
        Assert.False(resp.checkSmSig("0102030405060709"));
    }

    [Fact]
    public void Converter_MakesTheCommandsAndRefusesUnknownTypes()
    {
        // The converter picks the class from type, e.g. 11 SELECT_SLOT, 12 SIGN, 1 APDU_COMMAND
        // and 9 REDIRECT, whose url becomes redirectUrl.
        var cmds = JsonConvert.DeserializeObject<List<BaseCmd>>(
            "[{type:11,id:1,slotId:1},{type:12,id:2,keyId:1,hashAlg:'sha512',toBeSignedB64:['AA=='],refUrl:['https://example.org/']}," +
            "{type:1,id:3,apdus:[{cmd:'00A4',expectedSW:'9000'}]},{type:9,id:4,url:'https://example.org/done'}]", new BkuCmdConverter());
        Assert.Equal(1, Assert.IsType<BkuCmdSelectSlot>(cmds[0]).slotId);
        BkuCmdSign sign = Assert.IsType<BkuCmdSign>(cmds[1]);
        Assert.Equal((2, 1, "sha512", "AA=="), (sign.Id, sign.KeyId, sign.HashAlg, sign.ToBeSignedB64[0]));
        Assert.Equal("9000", Assert.IsType<BkuCmdApdu>(cmds[2]).apdus[0].expectedSW);
        Assert.Equal("https://example.org/done", Assert.IsType<BkuCmdRedirect>(cmds[3]).redirectUrl);
        // An unknown type number and a missing type both throw, naming the cause.
        Assert.Contains("Unknown command type", Assert.ThrowsAny<Exception>(() => JsonConvert.DeserializeObject<List<BaseCmd>>("[{type:99}]", new BkuCmdConverter())).Message);
        Assert.Contains("Missing type", Assert.ThrowsAny<Exception>(() => JsonConvert.DeserializeObject<List<BaseCmd>>("[{id:1}]", new BkuCmdConverter())).Message);
    }
}
