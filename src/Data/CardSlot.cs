/*
 * Describes a card slot by id, label, serial and chip id. CardSlotExt adds a card type, which
 * stays -1 until set, plus encryption and signature certificates.
 */
using System.Runtime.Serialization;
using System.Security.Cryptography.X509Certificates;

namespace RenvoDex.Data;

[DataContract]
public class CardSlot
{
    [DataMember]
    public int slotId { get; set; }

    [DataMember]
    public string label { get; set; }

    [DataMember]
    public string serial { get; set; }

    [DataMember]
    public string chipId { get; set; }
}

[DataContract]
public class CardSlotExt : CardSlot
{
    public CardSlotExt()
    {
        cardType = -1;
    }

    [DataMember]
    public int cardType { get; set; }

    [DataMember]
    public X509Certificate encCert { get; set; }

    [DataMember]
    public X509Certificate sigCert { get; set; }
}
