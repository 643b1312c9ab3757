/*
 * Converts between bytes and uppercase hex text for APDUs and status words.
 */
using System;

namespace RenvoDex.Cards;

public static class Util
{
    public static byte[] HexStr2BinData(string hex) => Convert.FromHexString(hex);

    public static string bytesToHexString(byte[] data) => Convert.ToHexString(data);
}
