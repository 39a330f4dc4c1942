using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace Norsarel.Licensing
{
    /// <summary>
    /// A license as signed by the vendor: a license file or an online lease. Times are ISO-8601
    /// UTC text, read with LicenseValidator.TryParseUtc. As with the certificate, a member missing
    /// from the JSON arrives as 0 or null.
    /// </summary>
    [DataContract]
    internal sealed class LicenseData
    {
        [DataMember]
        public int Version;
        // "Lifetime" runs without an expiry; "Beta" and the online kinds need one.
        [DataMember]
        public string Kind;
        [DataMember]
        public string Product;
        [DataMember]
        public string LicenseId;
        [DataMember]
        public string IssuedUtc;
        [DataMember]
        public string MachineId;
        [DataMember]
        public string HardwareProof;
        [DataMember]
        public LicenseEntitlement[] Entitlements;

        internal static LicenseData Deserialize(byte[] json)
        {
            using (MemoryStream ms = new MemoryStream(json))
            {
                return (LicenseData)new DataContractJsonSerializer(typeof(LicenseData)).ReadObject(ms);
            }
        }
    }

    // Freischaltung eines Produkts innerhalb einer Lizenz.
    [DataContract]
    internal sealed class LicenseEntitlement
    {
        [DataMember]
        public string Product;
        [DataMember]
        public string Kind;
        // "Lifetime" or "Test" label an online license; anything else counts as a subscription.
        [DataMember]
        public string Note;
        [DataMember]
        public string ExpiryUtc;
    }
}
