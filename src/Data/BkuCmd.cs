/*
 * Defines the commands a JSON request can carry and how each one runs against a Smartcard.
 * BkuCmdConverter reads the integer type field, creates the matching BaseCmd subclass and lets the
 * serializer fill its members. On success, each run appends its response object to the shared
 * BkuResp. On failure, it sets statusCode and errorMsg and returns false. The sign and PIN
 * commands open modal Avalonia dialogs over the owner window and await their result.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Avalonia.Controls;
using SolviDor.Logging;
using RenvoDex.Views;
using RenvoDex.Cards;

namespace RenvoDex.Data;

[DataContract]
public class BkuCmdApdu : BaseCmd
{
    [DataMember]
    public List<apduCmd> apdus { get; set; } = new List<apduCmd>();

    /// <summary>
    /// APDUs run in list order. The first failure ends the command with status 6, and results
    /// gathered so far are dropped, since respData is added only after the loop.
    /// </summary>
    public override async Task<bool> run(Smartcard sc, BkuResp resp, Window owner)
    {
        BkuRespApdu respData = new(Id);
        foreach (apduCmd c in apdus)
        {
            if (sc.runApdu(c.cmd, c.expectedSW, out string apduResultData, out string apduResultSW, out int apduRc))
            {
                respData.results.Add(new ApduResult { result = apduResultData, sw = apduResultSW, rc = apduRc });
            }
            else
            {
                resp.statusCode = 6;
                resp.errorMsg = "Error running APDU";
                return false;
            }
        }
        resp.responses.Add(respData);
        return true;
    }
}

[DataContract]
public class apduCmd
{
    [DataMember]
    public string cmd { get; set; }

    [DataMember]
    public string expectedSW { get; set; }
};

public class BkuCmdConverter : JsonConverter
{
    /// <summary>
    /// Matches only the exact BaseCmd type, so FromObject in WriteJson and Populate in ReadJson
    /// handle the concrete subclass without re-entering this converter.
    /// </summary>
    public override bool CanConvert(Type objectType)
    {
        return objectType == typeof(BaseCmd);
    }

    public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
    {
        JObject jo = JObject.Load(reader);
        // A missing type field throws; a number with no matching case reaches the default arm and
        // throws with that value.
        int type = (int)(jo["type"] ?? throw new Exception("Missing type field"));
    
        BaseCmd result = (BKU_CMD)type switch
        {
            BKU_CMD.APDU_COMMAND => new BkuCmdApdu(),
            BKU_CMD.ACTIVATE_PIN => new BkuCmdActivatePin(),
            BKU_CMD.DESELECT_SLOT => new BkuCmdDeselectSlot(),
            BKU_CMD.NULL_OPERATION => new BkuCmdNop(),
            BKU_CMD.READ_ALL_CARDS => new BkuCmdReadAllCards(),
            BKU_CMD.READ_CHIP_ID => new BkuCmdReadChipId(),
            BKU_CMD.READ_CERTIFICATE => new BkuCmdReadCertificate(),
            BKU_CMD.READ_ID_LINK => new BkuCmdReadIdLink(),
            BKU_CMD.REDIRECT => new BkuCmdRedirect(),
            BKU_CMD.RESET_CARD => new BkuCmdResetCard(),
            BKU_CMD.SELECT_SLOT => new BkuCmdSelectSlot(),
            BKU_CMD.SIGN => new BkuCmdSign(),
            BKU_CMD.STOP => new BkuCmdStop(),
            _ => throw new Exception($"Unknown command type: {(BKU_CMD)type}"),
        };
  
        // Populate needs a fresh reader over the loaded object, because JObject.Load has already
        // consumed the original reader.
        serializer.Populate(jo.CreateReader(), result);
        return result;
    }

    public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
    {
        JObject jo = JObject.FromObject(value, serializer);
        jo.WriteTo(writer);
    }
}

[DataContract]
public class BkuCmdDeselectSlot : BaseCmd
{
    public override async Task<bool> run(Smartcard sc, BkuResp resp, Window owner)
    {
        sc.deselectSlot();
        resp.responses.Add(new BkuRespDeselectSlot(Id));
        return true;
    }
}

[DataContract]
public class BkuCmdNop : BaseCmd
{
    [DataMember]
    public int? sleep { get; set; }

    /// <summary>
    /// sleep is a delay in milliseconds; when it is absent, the response is added at once.
    /// </summary>
    public override async Task<bool> run(Smartcard sc, BkuResp resp, Window owner)
    {
        if (sleep.HasValue)
        {
            await Task.Delay(sleep.Value);
        }
        resp.responses.Add(new BkuRespNop(Id));
        return true;
    }
}

[DataContract]
public class BkuCmdReadAllCards : BaseCmd
{
    public override async Task<bool> run(Smartcard sc, BkuResp resp, Window owner)
    {
        List<CardSlot> slots = sc.ReadAllCards();

        BkuRespReadAllCards respData = new(Id);
        foreach (var x in slots)
        {
            // Each CardSlot is copied into a SlotData, so only these four fields reach the
            // response.
            respData.slots.Add(new SlotData { slotId = x.slotId, label = x.label, serial = x.serial, chipId = x.chipId });
        }
        resp.responses.Add(respData);
        return true;
    }
}

[DataContract]
public class BkuCmdReadCertificate : BaseCmd
{
    [DataMember(Name = "keyId")]
    public int KeyId { get; set; }

    public override async Task<bool> run(Smartcard sc, BkuResp resp, Window owner)
    {
        BkuRespReadCertificate respData = new(Id);

        // KeyId is cast to BKU_KEYID as it stands; a failed read reports status 2.
        if (sc.getCertificate((BKU_KEYID)KeyId, out string cert))
        {
            respData.certificate = cert;
            resp.responses.Add(respData);
        }
        else
        {
            resp.statusCode = 2;
            resp.errorMsg = "Read certificate failed";
            return false;
        }
        return true;
    }
};

[DataContract]
public class BkuCmdReadChipId : BaseCmd
{
    public override async Task<bool> run(Smartcard sc, BkuResp resp, Window owner)
    {
        BkuRespReadChipId respData = new(Id);

        // Both lookups must succeed, and the type is queried only after the id succeeds. Either
        // failure is reported as no card selected.
        if ((sc.GetChipId(out string chipId)) && (sc.GetCardType(out BKU_CHIP_TYPE chipType)))
        {
            respData.chipId = chipId;
            respData.chipType = (int)chipType;
            resp.responses.Add(respData);
        }
        else
        {
            resp.statusCode = 6;
            resp.errorMsg = "No card selected";
            return false;
        }
        return true;
    }
};

[DataContract]
public class BkuCmdReadIdLink : BaseCmd
{
    public override async Task<bool> run(Smartcard sc, BkuResp resp, Window owner)
    {
        if (sc.getIdLink(out string idLink))
        {
            resp.responses.Add(new BkuRespReadIdLink(Id) { idLink = idLink });
        }
        else
        {
            resp.statusCode = 6;
            resp.errorMsg = "Read IdLink failed";
            return false;
        }
        return true;
    }
};

[DataContract]
public class BkuCmdRedirect : BaseCmdFinal
{
    [DataMember]
    public string url { get; set; }

    /// <summary>
    /// Returns the url supplied in the JSON through the BaseCmdFinal member.
    /// </summary>
    public override string redirectUrl => url;

    public override async Task<bool> run(Smartcard sc, BkuResp resp, Window owner)
    {
        // The initializer replaces the default URL set in the BkuRespRedirect constructor, even
        // when url is null.
        resp.responses.Add(new BkuRespRedirect(Id) { redirectUrl = url });
        return true;
    }
}

[DataContract]
public class BkuCmdResetCard : BaseCmd
{
    public override async Task<bool> run(Smartcard sc, BkuResp resp, Window owner)
    {
        BkuRespResetCard respData = new(Id);

        if (sc.resetCard(out string atr))
        {
            respData.atr = atr;
            resp.responses.Add(respData);
        }
        else
        {
            resp.statusCode = 6;
            resp.errorMsg = "Error resetting card";
            return false;
        }
        return true;
    }
};

public class BkuCmdSelectSlot : BaseCmd
{
    [DataMember]
    public int slotId { get; set; }

    public override async Task<bool> run(Smartcard sc, BkuResp resp, Window owner)
    {
        BkuRespSelectSlot respData = new(Id);
        if (sc.selectSlot(slotId))
        {
            resp.responses.Add(respData);
        }
        else
        {
            resp.statusCode = 6;
            resp.errorMsg = "Error selecting slot";
            return false;
        }
        return true;
    }
}

[DataContract]
public class BkuCmdSign : BaseCmd
{
    [DataMember(Name = "hashAlg")]
    public string HashAlg { get; set; } = "sha256";

    /// <summary>
    /// Has no setter, so it always reads pkcs1 whatever the JSON holds.
    /// </summary>
    [DataMember(Name = "format")]
    public string Format { get; } = "pkcs1";

    [DataMember(Name = "keyId")]
    public int KeyId { get; set; }

    [DataMember(Name = "toBeSignedB64")]
    public List<string> ToBeSignedB64 { get; set; }

    [DataMember(Name = "refUrl")]
    public List<string> RefUrl { get; set; }

    public override async Task<bool> run(Smartcard sc, BkuResp resp, Window owner)
    {
        BkuRespSign signResp = new(Id);
        signResp.SignatureB64 = new List<string>();
        bool? dialogResult = false;

        // Without a selected card, the user must pick one. Any dialog result other than true fails
        // with status 4.
        if (!sc.IsSelected)
        {
            // Show selection dialog to select one of the available cards
            var dlg = new SelectCardsDlg(sc)
            {
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                Topmost = true
            };
            dialogResult = await dlg.ShowDialog<bool?>(owner);
            if (dialogResult != true)
            {
                resp.statusCode = 4;
                resp.errorMsg = "Signer card not found";
                return false;
            }
        }

        try
        {
            // Each reference URL must be a valid absolute URI
            foreach (string refUrl in RefUrl)
            {
                // The Uri constructor throws on a malformed or relative string, and a null RefUrl
                // throws in foreach. The outer catch turns either into status 4 without logging.
                _ = new Uri(refUrl);
            }

            try
            {
                BrowserViewer viewer = new BrowserViewer(this, sc)
                {
                    WindowStartupLocation = WindowStartupLocation.CenterScreen,
                    Topmost = true
                };

                dialogResult = await viewer.ShowDialog<bool?>(owner);
                if (dialogResult == true)
                {
                    // Only the first entry of sigList is returned, together with the signing
                    // certificate the viewer exposes.
                    signResp.SignatureB64.Add(viewer.sigList[0]);
                    signResp.SigningCert = viewer.signingCertB64;
                    resp.responses.Add(signResp);
                    return true;
                }
                else
                {
                    resp.statusCode = 4;
                    resp.errorMsg = "Sign failed";
                }
            }
            catch (Exception ex)
            {
                MetaLogging.Instance().LogError("Exception showing browser viewer", ex);
                resp.statusCode = 4;
                resp.errorMsg = "Error signing data";
            }
        }
        catch (Exception)
        {
            resp.statusCode = 4;
            resp.errorMsg = "Error signing data";
        }
        // Reached after a declined viewer or a caught exception, with statusCode and errorMsg
        // already set.
        return false;
    }
}

public class BkuCmdStop : BaseCmdFinal
{
    /// <summary>
    /// Adds no response entry and always returns true.
    /// </summary>
    public override async Task<bool> run(Smartcard sc, BkuResp resp, Window owner)
    {
        return true;
    }
}

[DataContract]
public class BkuCmdActivatePin : BaseCmd
{
    public override async Task<bool> run(Smartcard sc, BkuResp resp, Window owner)
    {
        var dlg = new PinDlg
        {
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            Topmost = true
        };
        string pin = await dlg.ShowDialog<string>(owner);
        // A null PIN skips activatePin through short-circuit evaluation and reports status 6.
        if (pin != null && sc.activatePin(pin))
        {
            resp.responses.Add(new BkuRespActivatePin(Id));
            return true;
        }
        resp.statusCode = 6;
        resp.errorMsg = "Activate PIN failed";
        return false;
    }
}
