using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;

namespace lornevan
{
  /// <summary>
  /// Writes a stream as a CMS envelope (EnvelopedCms) for certificates and opens such an envelope
  /// with a private key.
  /// </summary>
  class RCCryptoPortal5Stream
  {
    /// <summary>
    /// Envelopes input for every certificate of certColl, with the content-encryption algorithm
    /// named by st_alg_oid.
    /// </summary>
    public void Encrypt(X509Certificate2Collection certColl, Stream input, Stream output, string st_alg_oid)
    {
      EnvelopedCms cms = new EnvelopedCms(new ContentInfo(read_all(input)),
                                          new AlgorithmIdentifier(new Oid(st_alg_oid)));
      cms.Encrypt(new CmsRecipientCollection(SubjectIdentifierType.IssuerAndSerialNumber, certColl));
      byte[] encoded = cms.Encode();
      output.Write(encoded, 0, encoded.Length);
    }

    /// <summary>
    /// Opens the envelope in input with the private key among certColl and writes its content.
    /// </summary>
    public void Decrypt(Stream input, Stream output, X509Certificate2Collection certColl)
    {
      EnvelopedCms cms = new EnvelopedCms();
      cms.Decode(read_all(input));
      cms.Decrypt(certColl);
      byte[] content = cms.ContentInfo.Content;
      output.Write(content, 0, content.Length);
    }

    private static byte[] read_all(Stream input)
    {
      using (MemoryStream ms = new MemoryStream())
      {
        input.CopyTo(ms);
        return ms.ToArray();
      }
    }
  }
}
