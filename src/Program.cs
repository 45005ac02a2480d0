/*
 * Signs an XML declaration with a certificate from the current user's personal store and writes
 * the signed bytes to a file. Main reads --name value pairs, requires input, output and serial,
 * loads the XML, picks a certificate that has a private key and a matching serial, and passes both
 * to EDeklaracja.PodpiszXadesByte. The exit code is 0 on success, 2 for a CryptographicException
 * and 1 for any other exception, with details on standard error.
 */
using GPS.Components.Cryptography.EDeklaracje;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Xml;

namespace LegacyGpsXadesSigner
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            try
            {
                var arguments = ParseArguments(args);
                var input = Require(arguments, "input");
                var output = Require(arguments, "output");
                var serialNumber = Require(arguments, "serial");

                if (!File.Exists(input))
                {
                    throw new FileNotFoundException("Input XML file was not found.", input);
                }

                using (var certificate = FindCertificateBySerialNumber(serialNumber))
                {
                    // PreserveWhitespace keeps whitespace nodes as they are in the file, so the
                    // signer receives the document's original text layout rather than a
                    // reformatted tree.
                    var document = new XmlDocument { PreserveWhitespace = true };
                    document.Load(input);

                    // The signer fills signedDocument by reference, but only the returned byte
                    // array is written to the output.
                    XmlDocument signedDocument = null;
                    var result = EDeklaracja.PodpiszXadesByte(document, certificate, ref signedDocument);

                    // A null or zero-length result counts as failure, so no empty output file is
                    // created.
                    if (result == null || result.Length == 0)
                    {
                        throw new InvalidOperationException("GPS signer returned an empty result.");
                    }

                    // For a bare file name, GetDirectoryName returns an empty string, so no
                    // directory is created and the file goes to the current directory.
                    var outputDirectory = Path.GetDirectoryName(output);
                    if (!string.IsNullOrWhiteSpace(outputDirectory))
                    {
                        Directory.CreateDirectory(outputDirectory);
                    }

                    File.WriteAllBytes(output, result);
                    Console.WriteLine("Signed declaration written to: " + output);
                }

                return 0;
            }
            catch (CryptographicException exception)
            {
                // A fixed marker line comes first, followed by a readable message and the full
                // exception, which separates this failure from the generic exit code 1.
                Console.Error.WriteLine("SIGNAPP_CERTIFICATE_PRIVATE_KEY_UNAVAILABLE");
                Console.Error.WriteLine("Nie można użyć klucza prywatnego wybranego certyfikatu. Sprawdź, czy właściwa karta albo token jest włożony do czytnika, sterownik działa poprawnie i podano poprawny PIN.");
                Console.Error.WriteLine(exception);
                return 2;
            }
            catch (Exception exception)
            {
                Console.Error.WriteLine(exception);
                return 1;
            }
        }

        private static Dictionary<string, string> ParseArguments(string[] args)
        {
            // Keys ignore case, so --Input and --input are the same key, and a repeated option
            // overwrites the earlier value.
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            for (var index = 0; index < args.Length; index++)
            {
                var item = args[index];
                if (!item.StartsWith("--", StringComparison.Ordinal))
                {
                    continue;
                }

                if (index + 1 >= args.Length)
                {
                    continue;
                }

                // The next token is always taken as the value, even if it starts with "--". For
                // example, "--input --output x" sets input to "--output", and "x" is then skipped.
                result[item.Substring(2)] = args[++index];
            }

            return result;
        }

        private static string Require(IReadOnlyDictionary<string, string> arguments, string name)
        {
            string value;
            // A value that is only whitespace counts as missing.
            if (!arguments.TryGetValue(name, out value) || string.IsNullOrWhiteSpace(value))
            {
                throw new ArgumentException("Missing required argument --" + name + ".");
            }

            return value;
        }

        private static X509Certificate2 FindCertificateBySerialNumber(string serialNumber)
        {
            var requested = NormalizeCertificateId(serialNumber);

            using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
            {
                // OpenExistingOnly makes Open fail instead of creating the store if it does not
                // exist.
                store.Open(OpenFlags.OpenExistingOnly);

                foreach (var certificate in store.Certificates)
                {
                    if (!certificate.HasPrivateKey)
                    {
                        continue;
                    }

                    if (NormalizeCertificateId(certificate.SerialNumber) == requested)
                    {
                        // A new instance is returned and disposed by Main's using block,
                        // independent of the store being closed.
                        return new X509Certificate2(certificate);
                    }
                }
            }

            throw new InvalidOperationException("Certificate with private key was not found in CurrentUser/My store.");
        }

        private static string NormalizeCertificateId(string value)
        {
            // Only spaces and colons are removed and hex letters are upper-cased, so "0a:1b"
            // matches "0A1B". Leading zeros are kept, so "A1B" does not match "0A1B".
            return (value ?? string.Empty)
                .Replace(" ", string.Empty)
                .Replace(":", string.Empty)
                .ToUpperInvariant();
        }
    }
}
