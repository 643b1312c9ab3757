/*
 * Talks to smart cards in PC/SC readers through libpcsclite: it lists readers, connects to one by
 * its index in that list, and exchanges APDUs, on which the file reads, PIN commands and signing
 * are built. Only one connection is held at a time, and each selectSlot drops the last one. The
 * card operations act on whichever card is connected, so a slot must be selected first;
 * ReadAllCards visits every reader and then restores the earlier selection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Security;
using RenvoDex.Data;

namespace RenvoDex.Cards;

/// <summary>The card in the selected reader, over the system's PC/SC library (DWORD and LONG are nint).</summary>
public class Smartcard
{
    private const string Lib = "libpcsclite.so.1";
    /// <summary>
    /// Share mode and accepted protocols (T=0 or T=1), passed to every connect and reconnect.
    /// </summary>
    private const nint SHARED = 2, T0_T1 = 3;

    [StructLayout(LayoutKind.Sequential)]
    private struct IoRequest { public nint protocol, length; }

    [DllImport(Lib)] private static extern nint SCardEstablishContext(nint scope, nint r1, nint r2, out nint context);
    [DllImport(Lib)] private static extern nint SCardListReaders(nint context, string groups, byte[] readers, ref nint length);
    [DllImport(Lib)] private static extern nint SCardConnect(nint context, string reader, nint share, nint protocols, out nint card, out nint protocol);
    [DllImport(Lib)] private static extern nint SCardReconnect(nint card, nint share, nint protocols, nint init, out nint protocol);
    [DllImport(Lib)] private static extern nint SCardDisconnect(nint card, nint disposition);
    [DllImport(Lib)] private static extern nint SCardStatus(nint card, byte[] name, ref nint nameLength, out nint state, out nint protocol, byte[] atr, ref nint atrLength);
    [DllImport(Lib)] private static extern nint SCardTransmit(nint card, ref IoRequest sendPci, byte[] send, nint sendLength, nint recvPci, byte[] recv, ref nint recvLength);

    /// <summary>
    /// context is made on first use and kept; card is 0 when nothing is connected; protocol is the
    /// one negotiated last and goes into every transmit.
    /// </summary>
    private nint context, card, protocol;
    private int selected = -1;

    public bool IsSelected => card != 0;

    private List<string> Readers()
    {
        if (context == 0)
        {
            SCardEstablishContext(2, 0, 0, out context);
        }
        nint length = 0;
        // A first call with no buffer only asks for the needed length; a failure gives an empty
        // list, so every slot index is then out of range.
        if (SCardListReaders(context, null, null, ref length) != 0)
        {
            return new List<string>();
        }
        byte[] names = new byte[length];
        SCardListReaders(context, null, names, ref length);
        // Names come back as one NUL-separated block, and empty entries are dropped; a slot id is
        // a position in this list, so if readers change between calls an index may name another
        // reader.
        return Encoding.UTF8.GetString(names).Split('\0', StringSplitOptions.RemoveEmptyEntries).ToList();
    }

    public List<CardSlot> ReadAllCards()
    {
        List<CardSlot> slots = new();
        int previous = selected;
        List<string> readers = Readers();
        for (int i = 0; i < readers.Count; i++)
        {
            // Readers whose card can't be connected, or whose chip id or ATR can't be read, are
            // left out; a missing signature certificate only leaves sigCert and serial unset.
            if (selectSlot(i) && GetChipId(out string chipId) && GetCardType(out BKU_CHIP_TYPE chipType))
            {
                CardSlotExt slot = new() { slotId = i, label = readers[i], chipId = chipId, cardType = (int)chipType };
                if (getCertificate(BKU_KEYID.SIG, out string cert))
                {
                    slot.sigCert = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(cert));
                    slot.serial = slot.sigCert.GetSerialNumberString();
                }
                slots.Add(slot);
            }
        }
        // When nothing was selected before, previous is -1, so this only disconnects.
        selectSlot(previous); // back to the slot selected before, if any
        return slots;
    }

    public bool selectSlot(int slotId)
    {
        deselectSlot();
        List<string> readers = Readers();
        if (slotId < 0 || slotId >= readers.Count || SCardConnect(context, readers[slotId], SHARED, T0_T1, out card, out protocol) != 0)
        {
            return false;
        }
        selected = slotId;
        return true;
    }

    public void deselectSlot()
    {
        if (card != 0)
        {
            SCardDisconnect(card, 0);
        }
        card = 0;
        selected = -1;
    }

    public bool resetCard(out string atr)
    {
        atr = null;
        return SCardReconnect(card, SHARED, T0_T1, 1, out protocol) == 0 && GetAtr(out atr);
    }

    private bool GetAtr(out string atr)
    {
        byte[] buffer = new byte[36];
        nint length = buffer.Length, nameLength = 0;
        bool ok = SCardStatus(card, null, ref nameLength, out _, out _, buffer, ref length) == 0;
        atr = ok ? Util.bytesToHexString(buffer[..(int)length]) : null;
        return ok;
    }

    public bool GetCardType(out BKU_CHIP_TYPE chipType)
    {
        bool ok = GetAtr(out string atr);
        // The result is true whenever the ATR could be read, even when the type comes out UNKNOWN.
        chipType = ok && atr.StartsWith("3BD218008131FE58C9") ? BKU_CHIP_TYPE.CARDOS5 : BKU_CHIP_TYPE.UNKNOWN;
        return ok;
    }

    private ApduResp Transmit(ApduCmd cmd, out int rc)
    {
        // 258 bytes leave room for 256 data bytes plus the two status bytes split off below.
        byte[] send = Util.HexStr2BinData(cmd.ToString()), recv = new byte[258];
        nint length = recv.Length;
        IoRequest pci = new() { protocol = protocol, length = Marshal.SizeOf<IoRequest>() };
        rc = (int)SCardTransmit(card, ref pci, send, send.Length, 0, recv, ref length);
        if (rc != 0 || length < 2)
        {
            return null;
        }
        return new ApduResp { data = recv[..(int)(length - 2)], responseCode = recv[(int)(length - 2)..(int)length] };
    }

    private ApduResp Send(string header, byte[] data = null, byte[] le = null)
    {
        ApduCmd cmd = ApduCmd.fromHexString(header);
        cmd.setData(data);
        cmd.le = le;
        return Transmit(cmd, out _);
    }

    public bool runApdu(string cmd, string expectedSW, out string data, out string sw, out int rc)
    {
        ApduResp resp = Transmit(ApduCmd.fromHexString(cmd), out rc);
        data = resp == null ? null : Util.bytesToHexString(resp.data);
        sw = resp == null ? null : Util.bytesToHexString(resp.responseCode);
        // A null or empty expectedSW accepts any status word, as long as the card answered.
        return resp != null && (string.IsNullOrEmpty(expectedSW) || resp.isExpectedResponse(expectedSW));
    }

    private bool ReadFile(string fid, out byte[] content)
    {
        content = null;
        // The fid's bytes are the data of the first command; without an OK answer the file is not
        // read.
        if (Send("00A4020C", Util.HexStr2BinData(fid))?.isOK() != true)
        {
            return false;
        }
        List<byte> buffer = new();
        while (true)
        {
            // The offset read so far goes into the header as four hex digits, and one zero Le byte
            // asks for up to 256 bytes; e.g. a 600-byte file is read at 0000, 0100 and 0200,
            // getting 256, 256 and 88 bytes.
            ApduResp resp = Send($"00B0{buffer.Count:X4}", null, new byte[1]);
            // Besides an OK status, a 6B00 answer is accepted: its data is kept and the loop ends.
            if (resp == null || !(resp.isOK() || resp.isExpectedResponse(0x6B, 0x00)))
            {
                return false;
            }
            buffer.AddRange(resp.data);
            // A short or non-OK read ends the file; a full 256-byte read asks for the next block.
            if (!resp.isOK() || resp.data.Length < 256)
            {
                break;
            }
        }
        content = buffer.ToArray();
        return true;
    }

    private bool ReadFileB64(string fid, out string content)
    {
        bool ok = ReadFile(fid, out byte[] data);
        content = ok ? Convert.ToBase64String(data) : null;
        return ok;
    }

    public bool GetChipId(out string chipId)
    {
        bool ok = ReadFile("2F02", out byte[] data);
        chipId = ok ? Util.bytesToHexString(data) : null;
        return ok;
    }

    public bool getCertificate(BKU_KEYID keyId, out string cert) => ReadFileB64(keyId == BKU_KEYID.SIG ? "C000" : "C100", out cert);

    public bool getIdLink(out string idLink) => ReadFileB64("5000", out idLink);

    /// <summary>Verifies the PIN; sw is the card's answer (9000, 63Cx, 6983 blocked, 6984 not activated).</summary>
    public bool verifyPin(string pin, out string sw)
    {
        // The PIN's ASCII bytes are the command data; sw is set whenever the card answered,
        // refusals included.
        ApduResp resp = Send("00200081", Encoding.ASCII.GetBytes(pin));
        sw = resp == null ? null : Util.bytesToHexString(resp.responseCode);
        return resp?.isOK() == true;
    }

    public bool activatePin(string pin) => Send("00240181", Encoding.ASCII.GetBytes(pin))?.isOK() == true;

    /// <summary>Signs the hash of data as a PKCS#1 v1.5 DigestInfo with the key; the PIN must be verified.</summary>
    public bool sign(BKU_KEYID keyId, string hashAlg, byte[] data, out byte[] signature)
    {
        signature = null;
        // DigestUtilities resolves hashAlg for both the OID and the digest; the card gets this DER
        // DigestInfo, not the raw data.
        byte[] digestInfo = new DigestInfo(new AlgorithmIdentifier(DigestUtilities.GetObjectIdentifier(hashAlg), DerNull.Instance),
            DigestUtilities.CalculateDigest(hashAlg, data)).GetDerEncoded();
        // The key reference byte is keyId + 1, e.g. 01 for SIG and 02 for ENC; if the card refuses
        // it, nothing is signed.
        if (Send("002241B6", new byte[] { 0x84, 0x01, (byte)(keyId + 1) })?.isOK() != true)
        {
            return false;
        }
        ApduResp resp = Send("002A9E9A", digestInfo, new byte[1]);
        signature = resp?.data;
        return resp?.isOK() == true;
    }
}
