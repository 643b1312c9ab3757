/*
 * Defines the command types, key ids and chip types, and the base of every command the session
 * runs: each carries a numeric type and id, and run acts on the card and records its answer in a
 * BkuResp.
 */
using System.Runtime.Serialization;
using System.Threading.Tasks;
using Avalonia.Controls;
using RenvoDex.Cards;

namespace RenvoDex.Data;

public enum BKU_CMD
{
    START, APDU_COMMAND, ACTIVATE_PIN, DESELECT_SLOT, NULL_OPERATION, READ_ALL_CARDS, READ_CHIP_ID,
    READ_CERTIFICATE, READ_ID_LINK, REDIRECT, RESET_CARD, SELECT_SLOT, SIGN, STOP
}

public enum BKU_KEYID { SIG = 0, ENC = 1 }

public enum BKU_CHIP_TYPE { UNKNOWN = 0, CARDOS5 = 1 }

[DataContract]
public abstract class BaseCmd
{
    [DataMember(Name = "type")]
    public int Type { get; set; }

    [DataMember(Name = "id")]
    public int Id { get; set; }

    public abstract Task<bool> run(Smartcard sc, BkuResp resp, Window owner);
}

/// <summary>A command that ends the session once its answer is posted.</summary>
[DataContract]
public abstract class BaseCmdFinal : BaseCmd
{
    public virtual string redirectUrl => null;
}
