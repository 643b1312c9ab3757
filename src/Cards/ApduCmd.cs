/*
 * Models an ISO 7816 command APDU as four header bytes plus optional raw Lc, data and Le byte
 * arrays, and converts between that form and hex text or byte buffers. fromBytes and fromHexString
 * split a buffer into the fields by the short and extended case rules. ToString joins the fields
 * back in CLA INS P1 P2 Lc data Le order, and assertEqual compares that output with expected hex.
 * setData fills data and derives lc through arrLen, while lcInt and leInt turn raw length bytes
 * back into counts, and arrayWithLen prefixes a buffer with a BER length.
 */
using System;
using System.Linq;

namespace RenvoDex.Cards;

public class ApduCmd
{
    public byte cla;
    public byte ins;
    public byte p1;
    public byte p2;
    /// <summary>
    /// Raw Lc bytes: one byte in short form, or 00 followed by two big-endian bytes in extended
    /// form; null when there is no data.
    /// </summary>
    public byte[] lc;
    /// <summary>
    /// Raw Le bytes in one of the forms leInt accepts; null means no Le is sent.
    /// </summary>
    public byte[] le;
    public byte[] data;

    public void log()
    {
    }

    /// <summary>
    /// ToString always yields uppercase hex, so upper-casing expected makes the comparison ignore
    /// its case.
    /// </summary>
    public void assertEqual(string expected)
    {
        string actual = this.ToString();
        if (actual != expected.ToUpper())
        {
            throw new Exception($"Expected: {expected}\r\nActual: {actual}");
        }
    }

    /// <summary>
    /// A nonzero first byte is the count itself; an extended Lc is read from bytes 1 and 2 as
    /// big-endian, so {00,01,2C} gives 300, and null gives 0.
    /// </summary>
    public int lcInt()
    {
        if (lc == null)
        {
            return 0;
        }

        if (lc[0] != 0)
        {
            return lc[0];
        }

        if (lc.Length == 1)
        {
            return 255;
        }

        if (lc.Length == 2)
        {
            return 65535;
        }

        byte[] tmp = { 0, 0, lc[1], lc[2] };
        if (BitConverter.IsLittleEndian)
        {
            Array.Reverse(tmp);
        }

        return BitConverter.ToInt32(tmp, 0);
    }

    /// <summary>
    /// A zero Le stands for the maximum, so {00} gives 256 and {00,00} or {00,00,00} give 65536,
    /// while {01,00} gives 256. Any length other than 1, 2, or 3 with a leading zero throws.
    /// </summary>
    public int leInt()
    {
        if (le == null)
        {
            return 0;
        }

        if (le.Length == 1)
        {
            if (le[0] == 0)
            {
                return 256;
            }
            return le[0];
        }
        else if (le.Length == 2)
        {
            if (le[0] == 0 && le[1] == 0)
            {
                return 65536;
            }

            byte[] tmp = { 0, 0, le[0], le[1] };
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(tmp);
            }

            return BitConverter.ToInt32(tmp, 0);
        }
        else if (le.Length == 3 && le[0] == 0)
        {
            if (le[1] == 0 && le[2] == 0)
            {
                return 65536;
            }

            byte[] tmp = { 0, 0, le[1], le[2] };
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(tmp);
            }

            return BitConverter.ToInt32(tmp, 0);
        }

        throw new Exception("Bad APDU: Le");
    }

    /// <summary>
    /// Null fields are skipped; BitConverter.ToString joins uppercase hex pairs with dashes, which
    /// are then removed.
    /// </summary>
    public override string ToString()
    {
        byte[] p = new byte[] { cla, ins, p1, p2 };
        if (lc != null)
        {
            p = p.Concat(lc).ToArray();
        }

        if (data != null)
        {
            p = p.Concat(data).ToArray();
        }

        if (le != null)
        {
            p = p.Concat(le).ToArray();
        }

        return BitConverter.ToString(p).Replace("-", "");
    }

    public static byte[] arrayWithLen(string hexData, bool forceLengthByte = false)
    {
        byte[] data = Util.HexStr2BinData(hexData);
        return arrayWithLen(data, forceLengthByte);
    }

    public static byte[] arrayWithLen(byte[] data, bool forceLengthByte = false)
    {
        return asn1Len(data, forceLengthByte).Concat(data).ToArray();
    }

    /// <summary>
    /// BER length: under 128 it is one byte, otherwise 0x81 to 0x84 followed by that many
    /// big-endian length bytes, so 300 gives 82 01 2C. forceLengthByte sends short lengths to the
    /// 0x81 form, so 5 gives 81 05.
    /// </summary>
    private static byte[] asn1Len(byte[] data, bool forceLengthByte = false)
    {
        byte[] p = null;
        if (data.Length < 128 && !forceLengthByte)
        {
            p = new byte[] { (byte)data.Length };
        }
        else if (data.Length < 256)
        {
            p = new byte[] { 0x81, (byte)data.Length };
        }
        else if (data.Length < 65536)
        {
            byte[] len = BitConverter.GetBytes(data.Length);
            // GetBytes follows host byte order, so reversing on little-endian hosts puts the most
            // significant byte first and leaves the low bytes at the end of the array.
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(len);
            }
            p = new byte[] { 0x82, len[2], len[3] };
        }
        else if (data.Length < 0x1000000)
        {
            byte[] len = BitConverter.GetBytes(data.Length);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(len);
            }
            p = new byte[] { 0x83, len[1], len[2], len[3] };
        }
        else
        {
            byte[] len = BitConverter.GetBytes(data.Length);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(len);
            }
            p = new byte[] { 0x84, len[0], len[1], len[2], len[3] };
        }

        return p;
    }

    /// <summary>
    /// Lc/Le encoding: under 256 it is one byte, otherwise 00 plus two big-endian bytes, so 300
    /// gives 00 01 2C. With leLen, 256 becomes {00} and 65536 becomes {00,00}, the zero forms that
    /// leInt reads back as those maxima.
    /// </summary>
    public static byte[] arrLen(byte[] data, bool leLen = false)
    {
        byte[] p = null;
        if (data.Length < 256)
        {
            p = new byte[] { (byte)data.Length };
        }
        else if (leLen && data.Length == 256)
        {
            p = new byte[1];
        }
        else if (leLen && data.Length == 65536)
        {
            p = new byte[2];
        }
        else
        {
            byte[] len = BitConverter.GetBytes(data.Length);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(len);
            }
            p = new byte[] { 0x00, len[2], len[3] };
        }

        return p;
    }

    private int getLenAsInt(byte[] len)
    {
        if (len == null)
        {
            return 0;
        }

        if (len[0] != 0)
        {
            return len[0];
        }

        if (len.Length == 1)
        {
            return 255;
        }

        if (len.Length == 2)
        {
            return 65535;
        }

        byte[] p = new byte[] { 0, 0, len[1], len[2] };
        if (BitConverter.IsLittleEndian)
        {
            Array.Reverse(p);
        }

        return BitConverter.ToInt32(p, 0);
    }

    public void setData(string hexData)
    {
        byte[] data = Util.HexStr2BinData(hexData);
        this.setData(data);
    }

    /// <summary>
    /// Both fields are cleared first, so null or empty input leaves a command with no body.
    /// Otherwise data gets a copy and lc is derived from it: one byte up to 255, else the
    /// three-byte form.
    /// </summary>
    public void setData(byte[] byteData)
    {
        this.lc = null;
        this.data = null;

        if (byteData == null)
        {
            return;
        }

        if (byteData.Length == 0)
        {
            return;
        }

        data = new byte[byteData.Length];
        byteData.CopyTo(data, 0);
        lc = arrLen(data);
    }

    public static ApduCmd fromHexString(string apduHex)
    {
        return ApduCmd.fromBytes(Util.HexStr2BinData(apduHex));
    }

    /// <summary>
    /// Cases are checked in order: 4 bytes is a header only; 5 bytes, or 7 bytes with a 00 at
    /// offset 4, carry only Le; 6 bytes ending 00 00 is a two-byte zero Le. Anything else has Lc at
    /// offset 4 (short when nonzero, else three bytes), then data, then any remaining bytes as Le.
    /// For example, 00 B0 00 00 03 AA BB CC 00 gives lc {03}, data AA BB CC and le {00}.
    /// </summary>
    public static ApduCmd fromBytes(byte[] apduBytes)
    {
        ApduCmd r = new ApduCmd();
        if (apduBytes.Length < 4)
        {
            throw new Exception("Bad apdu length");
        }

        r.cla = apduBytes[0];
        r.ins = apduBytes[1];
        r.p1 = apduBytes[2];
        r.p2 = apduBytes[3];
        if (apduBytes.Length == 4)
        {
            return r;
        }

        if (apduBytes.Length == 5 && apduBytes[4] == 0)
        {
            r.le = new byte[1];
            return r;
        }

        if (apduBytes.Length == 6 && apduBytes[4] == 0 && apduBytes[5] == 0)
        {
            r.le = new byte[2];
            return r;
        }

        if (apduBytes.Length == 5 || (apduBytes.Length == 7 && apduBytes[4] == 0))
        {
            r.le = apduBytes.Skip(4).ToArray();
            return r;
        }

        int dataLen = 0;
        int dataOfs = 0;
        if (apduBytes[4] != 0)
        {
            r.lc = new byte[1] { apduBytes[4] };
            dataLen = apduBytes[4];
            dataOfs = 5;
        }
        else
        {
            r.lc = new byte[3] { apduBytes[4], apduBytes[5], apduBytes[6] };
            // The extended length in bytes 5 and 6 is placed in the low half of a 4-byte
            // big-endian buffer so ToInt32 can read it.
            byte[] len = new byte[] { 0, 0, apduBytes[5], apduBytes[6] };
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(len);
            }

            dataLen = BitConverter.ToInt32(len, 0);
            dataOfs = 7;
        }

        r.data = apduBytes.Skip(dataOfs).Take(dataLen).ToArray();

        if (apduBytes.Length == dataOfs + dataLen)
        {
            return r;
        }

        int ofs = dataOfs + dataLen;

        if (apduBytes.Length == ofs)
        {
            return r;
        }

        r.le = apduBytes.Skip(ofs).ToArray();
        if (r.le == null || r.le.Length == 0)
        {
            r.le = new byte[1];
        }

        return r;
    }
}
