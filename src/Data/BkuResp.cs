/*
 * Shapes the reply to a request: one BkuResp envelope with a status code, error text, session id
 * and a list of per-command results. Each result derives from BaseResp, whose constructor stores
 * the BKU_CMD value as an int and the id of the command it answers, so subclasses only add payload
 * fields. BkuRespStart defaults its id to 0 and carries fixed client, version and protocol values.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace RenvoDex.Data;

[DataContract]
public class BkuResp
{
    /// <summary>
    /// Left at its default of 0 unless a failing command sets it.
    /// </summary>
    [DataMember]
    public int statusCode;

    [DataMember]
    public string errorMsg;

    [DataMember]
    public string sessionId;

    /// <summary>
    /// Commands append to this list as they succeed, in the order they run.
    /// </summary>
    [DataMember]
    public List<BaseResp> responses { get; set; } = new List<BaseResp>();
}

[DataContract]
public class BaseResp
{
    /// <summary>
    /// Leaves Type and Id at 0; subclasses call the other constructor instead.
    /// </summary>
    public BaseResp()
    { }
    public BaseResp(BKU_CMD type, int id)
    {
        Type = (int)type;
        Id = id;
    }

    [DataMember(Name = "type")]
    public int Type { get; set; }

    [DataMember(Name = "id")]
    public int Id { get; set; }
}

public class BkuRespActivatePin : BaseResp
{
    public BkuRespActivatePin(int id) : base(BKU_CMD.ACTIVATE_PIN, id)
    { }
}

[DataContract]
public class BkuRespApdu : BaseResp
{
    public BkuRespApdu(int id) : base(BKU_CMD.APDU_COMMAND, id)
    { }

    /// <summary>
    /// One entry per APDU in execution order, holding data, status word and return code as runApdu
    /// gave them.
    /// </summary>
    [DataMember]
    public List<ApduResult> results = new List<ApduResult>();
}

[DataContract]
public class ApduResult
{
    [DataMember]
    public string result;

    [DataMember]
    public string sw;

    [DataMember]
    public int rc;
}

[DataContract]
public class BkuRespDeselectSlot : BaseResp
{
    public BkuRespDeselectSlot(int id) : base(BKU_CMD.DESELECT_SLOT, id)
    { }
}

[DataContract]
public class BkuRespNop : BaseResp
{
    public BkuRespNop(int id) : base(BKU_CMD.NULL_OPERATION, id)
    { }
}

[DataContract]
public class BkuRespReadAllCards : BaseResp
{
    public BkuRespReadAllCards(int id) : base(BKU_CMD.READ_ALL_CARDS, id)
    { }

    [DataMember]
    public List<SlotData> slots = new List<SlotData>();
}

[DataContract]
public class SlotData
{
    [DataMember]
    public int slotId;

    [DataMember]
    public string label;

    [DataMember]
    public string serial;

    [DataMember]
    public string chipId;
}

[DataContract]
public class BkuRespReadCertificate : BaseResp
{
    public BkuRespReadCertificate(int id) : base(BKU_CMD.READ_CERTIFICATE, id)
    { }
    
    [DataMember]
    public string certificate { get; set; }
}

[DataContract]
public class BkuRespReadChipId : BaseResp
{
    public BkuRespReadChipId(int id) : base(BKU_CMD.READ_CHIP_ID, id)
    { }

    [DataMember(Name = "chipId")]
    public string chipId { get; set; }

    /// <summary>
    /// Nullable, so it stays null until set; BkuCmdReadChipId sets it on success.
    /// </summary>
    [DataMember(Name = "chipType")]
    public int? chipType { get; set; }
}

[DataContract]
public class BkuRespReadIdLink : BaseResp
{
    public BkuRespReadIdLink(int id) : base(BKU_CMD.READ_ID_LINK, id)
    { }

    [DataMember]
    public string idLink { get; set; }
}

[DataContract]
public class BkuRespRedirect : BaseResp
{
    public BkuRespRedirect(int id) : base(BKU_CMD.REDIRECT, id)
    {
        // Default target, which BkuCmdRedirect overwrites with the command's url.
        redirectUrl = "http://www.vendor.example";
    }

    [DataMember]
    public string redirectUrl { get; set; }
}

public class BkuRespResetCard : BaseResp
{
    public BkuRespResetCard(int id) : base(BKU_CMD.RESET_CARD, id)
    {
        // Starts empty rather than null until a successful reset stores the ATR.
        atr = "";
    }

    [DataMember]
    public string atr { get; set; }
}

[DataContract]
public class BkuRespSelectSlot : BaseResp
{
    public BkuRespSelectSlot(int id) : base(BKU_CMD.SELECT_SLOT, id)
    { }
}

[DataContract]
public class BkuRespSign : BaseResp
{
    public BkuRespSign(int id) : base(BKU_CMD.SIGN, id)
    { }

    /// <summary>
    /// A list, though the sign command adds only one entry.
    /// </summary>
    [DataMember(Name = "signatureB64")]
    public List<string> SignatureB64 { get; set; }

    [DataMember(Name = "signingCert")]
    public string SigningCert { get; set; }
}

[DataContract]
public class BkuRespStart : BaseResp
{
    public BkuRespStart(int id = 0) : base(BKU_CMD.START, id)
    { }

    [DataMember]
    public string client = "asignSecurityLayer";

    [DataMember]
    public string version = "2.0.0.0";

    [DataMember]
    public int protocolVersion = 1;
}
