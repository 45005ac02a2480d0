// Stand-in for the GPS.Components signing library, which no registry serves. It signs for real with
// System.Security.Cryptography.Xml: an enveloped XAdES-BES signature, RSA-SHA256, over the whole document.
using System;
using System.IO;
using System.Numerics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace GPS.Components.Cryptography.EDeklaracje
{
    public static class EDeklaracja
    {
        private const string XadesNamespace = "http://uri.etsi.org/01903/v1.3.2#";

        public static byte[] PodpiszXadesByte(XmlDocument document, X509Certificate2 certificate, ref XmlDocument signedDocument)
        {
            // Clone does not carry PreserveWhitespace, and Save would indent without it.
            var copy = (XmlDocument)document.Clone();
            copy.PreserveWhitespace = true;

            var qualifyingProperties = copy.CreateElement("xades:QualifyingProperties", XadesNamespace);
            qualifyingProperties.SetAttribute("Target", "#Signature");
            var signedProperties = Append(qualifyingProperties, "xades:SignedProperties");
            signedProperties.SetAttribute("Id", "SignedProperties");
            var signatureProperties = Append(signedProperties, "xades:SignedSignatureProperties");
            Append(signatureProperties, "xades:SigningTime").InnerText = XmlConvert.ToString(DateTime.UtcNow, XmlDateTimeSerializationMode.Utc);
            var cert = Append(Append(signatureProperties, "xades:SigningCertificate"), "xades:Cert");
            var digest = Append(cert, "xades:CertDigest");
            Append(digest, "ds:DigestMethod").SetAttribute("Algorithm", SignedXml.XmlDsigSHA256Url);
            Append(digest, "ds:DigestValue").InnerText = Convert.ToBase64String(SHA256.HashData(certificate.RawData));
            var issuerSerial = Append(cert, "xades:IssuerSerial");
            Append(issuerSerial, "ds:X509IssuerName").InnerText = certificate.Issuer;
            Append(issuerSerial, "ds:X509SerialNumber").InnerText = new BigInteger(certificate.GetSerialNumber(), true).ToString();

            var signedXml = new XadesSignedXml(copy, signedProperties) { SigningKey = certificate.GetRSAPrivateKey() };
            signedXml.Signature.Id = "Signature";
            var documentReference = new Reference("");
            documentReference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            signedXml.AddReference(documentReference);
            // Exclusive C14N keeps the digest the same wherever the element stands.
            var propertiesReference = new Reference("#SignedProperties") { Type = "http://uri.etsi.org/01903#SignedProperties" };
            propertiesReference.AddTransform(new XmlDsigExcC14NTransform());
            signedXml.AddReference(propertiesReference);
            signedXml.AddObject(new DataObject { Data = qualifyingProperties.SelectNodes(".") });
            signedXml.KeyInfo.AddClause(new KeyInfoX509Data(certificate));
            signedXml.ComputeSignature();

            copy.DocumentElement.AppendChild(copy.ImportNode(signedXml.GetXml(), true));
            signedDocument = copy;
            using (var stream = new MemoryStream())
            {
                copy.Save(stream);
                return stream.ToArray();
            }
        }

        private static XmlElement Append(XmlElement parent, string qualifiedName)
        {
            var namespaceUri = qualifiedName.StartsWith("ds:") ? SignedXml.XmlDsigNamespaceUrl : XadesNamespace;
            return (XmlElement)parent.AppendChild(parent.OwnerDocument.CreateElement(qualifiedName, namespaceUri));
        }

        // SignedXml finds a "#id" only in the document and on ds:Object itself, not inside it.
        private sealed class XadesSignedXml : SignedXml
        {
            private readonly XmlElement signedProperties;

            public XadesSignedXml(XmlDocument document, XmlElement signedProperties) : base(document)
            {
                this.signedProperties = signedProperties;
            }

            public override XmlElement GetIdElement(XmlDocument document, string idValue)
            {
                return idValue == signedProperties.GetAttribute("Id") ? signedProperties : base.GetIdElement(document, idValue);
            }
        }
    }
}
