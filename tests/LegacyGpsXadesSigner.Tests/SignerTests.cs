/*
 * Runs the built LegacyGpsXadesSigner.dll through dotnet as a child process and checks its exit
 * code and standard error for a successful signature and for several failures. Each test makes its
 * own self-signed RSA certificate. RunWithStored puts the certificate in the user store only for
 * the length of one Run, so the child process can find it by serial. The success test checks the
 * signature with SignedXml and also checks that the document, with the signature taken out,
 * matches the input text exactly.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using Xunit;

namespace LegacyGpsXadesSigner.Tests
{
    // Runs the built program as a process; every certificate added to CurrentUser/My is removed again.
    public class SignerTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own empty temp
        /// directory, and the file is not there until a test writes it.
        /// </summary>
        private readonly string input = Path.Combine(Directory.CreateTempSubdirectory().FullName, "declaration.xml");

        [Fact]
        public void SignsDeclarationWithCertificateFoundBySerial()
        {
            File.WriteAllText(input, "<Deklaracja>\n  <Podatnik>Zażółć gęślą jaźń</Podatnik>\n</Deklaracja>");
            // The "new" folder does not exist, so a zero exit followed by a successful Load shows
            // the program created it.
            var output = Path.Combine(Path.GetDirectoryName(input), "new", "signed.xml");
            using var certificate = CreateCertificate();
            // The hex serial is given in lower case with colons between byte pairs, so "0A1B2C"
            // becomes "0a:1b:2c".
            var serial = string.Join(":", certificate.SerialNumber.Chunk(2).Select(pair => new string(pair))).ToLowerInvariant();
            Assert.Equal(0, RunWithStored(certificate, "--input", input, "--output", output, "--serial", serial).ExitCode);

            // Keeping whitespace lets the newline and indentation survive, so the later comparison
            // with the input text can be exact.
            var signed = new XmlDocument { PreserveWhitespace = true };
            signed.Load(output);
            var signature = (XmlElement)signed.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl)[0];
            var signedXml = new SignedXml(signed);
            signedXml.LoadXml(signature);
            // Passing true checks only the signature value and not the chain, which a self-signed
            // certificate could not pass.
            Assert.True(signedXml.CheckSignature(certificate, true));
            signature.ParentNode.RemoveChild(signature);
            // This holds only if the output has no added declaration, keeps the original
            // whitespace and keeps the Polish text unchanged.
            Assert.Equal(File.ReadAllText(input), signed.OuterXml);
        }

        [Theory]
        [InlineData("--serial", "")]
        [InlineData("--serial")]
        public void MissingSerialFails(params string[] serial)
        {
            // This covers both an empty value and a flag given as the last argument with no value
            // after it.
            var (exitCode, error) = Run(null, ["--input", input, "--output", "signed.xml", .. serial]);
            Assert.Equal(1, exitCode);
            Assert.Contains("Missing required argument --serial.", error);
        }

        [Fact]
        public void MissingInputKeyOrStoreFails()
        {
            // No input file has been written yet in this instance.
            Assert.Equal(1, Run(null, "--input", input, "--output", "signed.xml", "--serial", "01").ExitCode);

            File.WriteAllText(input, "<Deklaracja />");
            using var certificate = CreateCertificate();
            // A certificate loaded from RawData carries no private key, so the serial matches but
            // signing cannot start.
            using var publicOnly = X509CertificateLoader.LoadCertificate(certificate.RawData);
            var (exitCode, error) = RunWithStored(publicOnly, "--input", input, "--output", "signed.xml", "--serial", certificate.SerialNumber);
            Assert.Equal(1, exitCode);
            Assert.Contains("Certificate with private key was not found", error);

            var emptyHome = Directory.CreateTempSubdirectory().FullName;
            (exitCode, error) = Run(emptyHome, "--input", input, "--output", "signed.xml", "--serial", certificate.SerialNumber);
            Assert.Equal(2, exitCode);
            Assert.Contains("SIGNAPP_CERTIFICATE_PRIVATE_KEY_UNAVAILABLE", error);
        }

        private static X509Certificate2 CreateCertificate()
        {
            using var key = RSA.Create(2048);
            var request = new CertificateRequest("CN=Signer test", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            // The validity window runs from one day back to one day ahead, so small clock
            // differences do not matter.
            return request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
        }

        private static (int ExitCode, string Error) RunWithStored(X509Certificate2 certificate, params string[] args)
        {
            using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            store.Add(certificate);
            try
            {
                return Run(null, args);
            }
            finally
            {
                store.Remove(certificate);
            }
        }

        private static (int ExitCode, string Error) Run(string home, params string[] args)
        {
            var program = Path.Combine(AppContext.BaseDirectory, "LegacyGpsXadesSigner.dll");
            var start = new ProcessStartInfo("dotnet", [program, .. args]) { RedirectStandardError = true, RedirectStandardOutput = true };
            if (home != null)
            {
                start.Environment["HOME"] = home;
            }

            using var process = Process.Start(start);
            // Standard error is read asynchronously while standard output is drained, so neither
            // full pipe can block the child before it exits.
            var error = process.StandardError.ReadToEndAsync();
            process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, error.Result);
        }
    }
}
