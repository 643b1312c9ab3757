/*
 * Holds a card response as a two-byte status word and optional data, and tests whether the status,
 * or a trailing value in the data, matches what the caller expects. The string overload of
 * isExpectedResponse parses four hex digits and defers to the byte overload, which requires
 * exactly two status bytes.
 */
using System;

namespace RenvoDex.Cards;

public class ApduResp
{
    public byte[] responseCode; // 9000 for success
    public byte[] data;

    public bool isOK()
    {
        return isExpectedResponse(0x90, 0x00);
    }

    /// <summary>
    /// Verify if response code matches some expectation.
    /// </summary>
    /// <param name="expectedResp">Four hexadecimal characters representing the expected response code reflected by the card.
    /// =9000 by convention.</param>
    public bool isExpectedResponse(string expectedResp)
    {
        if (String.IsNullOrEmpty(expectedResp))
        {
            return false;
        }

        // Any exception from hex parsing is swallowed and reported as no match.
        try
        {
            byte[] hex = Util.HexStr2BinData(expectedResp);

            if (hex == null || hex.Length != 2)
            {
                return false;
            }

            return isExpectedResponse(hex[0], hex[1]);
        }
        catch (Exception)
        {
        }

        return false;
    }

    public bool isExpectedResponse(byte b1, byte b2)
    {
        if (this.responseCode == null)
        {
            return false;
        }

        if (this.responseCode.Length != 2)
        {
            return false;
        }

        if (this.responseCode[0] != b1 || this.responseCode[1] != b2)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// True only when the data, as hex, starts with a fixed prefix and ends with exactly the 16 hex
    /// characters given, an 8-byte value. Null data, or a null or wrongly sized expectation, gives
    /// false.
    /// </summary>
    public bool checkSmSig(String expectedSmSig)
    {
        if (this.data == null)
        {
            return false;
        }

        String hexData = Util.bytesToHexString(this.data);
        if (!hexData.StartsWith("990290008E08"))
        {
            return false;
        }

        if (expectedSmSig == null || expectedSmSig.Length != 16)
        {
            return false;
        }

        if (!hexData.EndsWith(expectedSmSig))
        {
            return false;
        }

        return true;
    }

    public void log()
    {
        try
        {
            if (data != null)
            {
                string dataHex = "0x" + BitConverter.ToString(data).Replace("-", String.Empty);
            }
            if (responseCode != null)
            {
                string responseCodeHex = "0x" + BitConverter.ToString(responseCode).Replace("-", String.Empty);
            }
        }
        catch (Exception)
        {
        }
    }
}
