/*
 * Converts PEM text to and from DER, parses PKCS#1 and unencrypted PKCS#8 RSA private keys into
 * RSAParameters, builds a signed PKCS#10 request, and joins a stored key to a client certificate.
 * DecodePem yields DER that DerReader walks; ReadPrivateKey pads the CRT parts to the lengths RSA
 * import needs, and CreateRsa turns them into a live key. DerWriter builds the reverse encodings
 * used by WritePrivateKey and CreateCsr, whose OIDs come from static fields.
 * CreateClientCertificate tries one way of attaching the key, then a second, and throws with both
 * errors if neither works.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;

namespace EvvoNia.Lutron.Core
{
    /// <summary>
    /// PEM handling and certificate assembly for the LEAP mutual-TLS connection.
    ///
    /// The key is kept as a raw RSAParameters rather than an RSA object.
    /// </summary>
    public static class LeapCrypto
    {
        /// <summary>
        /// The \1 backreference makes the END label match the BEGIN label; Singleline lets the lazy
        /// body span lines, so only the first complete block is taken.
        /// </summary>
        private static readonly Regex PemBlock = new Regex(
            @"-----BEGIN ([A-Z0-9 ]+)-----(.*?)-----END \1-----",
            RegexOptions.Singleline);

        /// <summary>
        /// Detects the Mono runtime by whether its marker type resolves; CreateClientCertificate
        /// uses it to choose the PFX reload.
        /// </summary>
        public static bool IsMono => Type.GetType("Mono.Runtime") != null;

        /// <summary>
        /// Reduce text to a clean PEM block, or null if it is not PEM.
        ///
        /// Property edits may arrive wrapped across lines or with escaped \n sequences.
        /// Strip the escapes and extract one block explicitly.
        /// </summary>
        public static string NormalizePem(string text)
        {
            // Null, empty or blank input gives null rather than an exception.
            if (string.IsNullOrWhiteSpace(text)) return null;
            // Turns literal backslash-n pairs into real newlines; otherwise the backslashes would
            // stay in the body and fail the base64 check.
            string unescaped = text.Replace("\\n", "\n");
            Match m = PemBlock.Match(unescaped);
            if (!m.Success) return null;
            // Removes every whitespace character, so a body wrapped at any width or indented still
            // decodes.
            string body = Regex.Replace(m.Groups[2].Value, @"\s", string.Empty);
            // A trial decode; only a FormatException is turned into null, so text that looks like
            // PEM but holds bad base64 is rejected quietly.
            try { Convert.FromBase64String(body); }
            catch (FormatException) { return null; }
            // Re-encodes the same label and bytes in a fixed layout, with 64-character lines and
            // \n endings; text around the first block and any later blocks are dropped.
            return EncodePem(m.Groups[1].Value, Convert.FromBase64String(body));
        }

        /// <summary>
        /// Example: 100 DER bytes give 136 base64 characters, written as lines of 64, 64 and 8,
        /// each ending in \n.
        /// </summary>
        public static string EncodePem(string label, byte[] der)
        {
            string b64 = Convert.ToBase64String(der);
            var sb = new StringBuilder();
            sb.Append("-----BEGIN ").Append(label).Append("-----\n");
            for (int i = 0; i < b64.Length; i += 64)
                sb.Append(b64, i, Math.Min(64, b64.Length - i)).Append('\n');
            sb.Append("-----END ").Append(label).Append("-----\n");
            return sb.ToString();
        }

        /// <summary>
        /// Unlike NormalizePem, this throws FormatException when there is no block or the base64 is
        /// invalid; label is the text between BEGIN and the dashes.
        /// </summary>
        public static byte[] DecodePem(string pem, out string label)
        {
            // Null is treated as empty, so it fails with the same FormatException.
            Match m = PemBlock.Match((pem ?? string.Empty).Replace("\\n", "\n"));
            if (!m.Success) throw new FormatException("No PEM block found.");
            label = m.Groups[1].Value;
            return Convert.FromBase64String(Regex.Replace(m.Groups[2].Value, @"\s", string.Empty));
        }

        /// <summary>
        /// Parse a PKCS#1 ("RSA PRIVATE KEY") or unencrypted PKCS#8 ("PRIVATE KEY")
        /// RSA key into the RSAParameters .NET's RSA expects.
        /// </summary>
        public static RSAParameters ReadPrivateKey(string pem)
        {
            string label;
            byte[] der = DecodePem(pem, out label);
            // Both formats start with an outer SEQUENCE; for PKCS#1 this is the key itself.
            DerReader seq = new DerReader(der).ReadSequence();

            // For PKCS#8 the version and AlgorithmIdentifier are skipped without checking the
            // algorithm OID; the OCTET STRING holds a PKCS#1 RSAPrivateKey, which replaces seq.
            if (label == "PRIVATE KEY")
            {
                // PrivateKeyInfo ::= SEQUENCE { version, algorithm, privateKey OCTET STRING }
                seq.ReadInteger();
                seq.ReadSequence();
                seq = new DerReader(seq.ReadOctetString()).ReadSequence();
            }
            else if (label != "RSA PRIVATE KEY")
            {
                // Any other label, such as an encrypted or non-RSA key, is rejected here.
                throw new FormatException("Unsupported key type '" + label + "'.");
            }

            // Fields must be read in PKCS#1 order; ReadInteger has already dropped any single
            // leading sign byte.
            seq.ReadInteger(); // version
            byte[] modulus = seq.ReadInteger();
            byte[] exponent = seq.ReadInteger();
            byte[] d = seq.ReadInteger();
            byte[] p = seq.ReadInteger();
            byte[] q = seq.ReadInteger();
            byte[] dp = seq.ReadInteger();
            byte[] dq = seq.ReadInteger();
            byte[] inverseQ = seq.ReadInteger();

            // CRT components are half the modulus length; reinsert any leading zero the
            // DER integer encoding stripped, otherwise the import is rejected.
            int n = modulus.Length;
            // Rounds up for odd lengths. A 2048-bit key has a 256-byte modulus, so half is 128 and
            // a 127-byte P gains one leading zero.
            int half = (n + 1) / 2;
            // D is sized to the full modulus length and the CRT values to half of it.
            return new RSAParameters
            {
                Modulus = modulus,
                Exponent = exponent,
                D = Pad(d, n),
                P = Pad(p, half),
                Q = Pad(q, half),
                DP = Pad(dp, half),
                DQ = Pad(dq, half),
                InverseQ = Pad(inverseQ, half),
            };
        }

        /// <summary>
        /// Writes PKCS#1 with version 0; DerWriter.Integer drops the zero padding Pad added and
        /// adds sign bytes where the high bit is set.
        /// </summary>
        public static string WritePrivateKey(RSAParameters k)
        {
            byte[] seq = DerWriter.Sequence(
                DerWriter.Integer(new byte[] { 0 }),
                DerWriter.Integer(k.Modulus), DerWriter.Integer(k.Exponent),
                DerWriter.Integer(k.D), DerWriter.Integer(k.P), DerWriter.Integer(k.Q),
                DerWriter.Integer(k.DP), DerWriter.Integer(k.DQ), DerWriter.Integer(k.InverseQ));
            return EncodePem("RSA PRIVATE KEY", seq);
        }

        public static RSA CreateRsa(RSAParameters parameters)
        {
            // The caller owns the returned RSA and must dispose it.
            var rsa = RSA.Create();
            rsa.ImportParameters(parameters);
            return rsa;
        }

        /// <summary>Generate a 2048-bit key where the platform can.</summary>
        public static RSAParameters GenerateKey()
        {
            using (var rsa = new RSACryptoServiceProvider(2048))
            {
                // Keeps the generated key out of the CSP key store when the provider is disposed.
                rsa.PersistKeyInCsp = false;
                RSAParameters p = rsa.ExportParameters(true);
                // Rejects any modulus under 256 bytes; the message reports length times 8 as bits.
                if (p.Modulus.Length < 256)
                    throw new CryptographicException("RSA key generation returned " + (p.Modulus.Length * 8) + " bits.");
                return p;
            }
        }

        /// <summary>
        /// Returns a big-endian value of exactly length bytes, adding or removing leading zeros
        /// only; the same array is returned when it already fits.
        /// </summary>
        private static byte[] Pad(byte[] value, int length)
        {
            if (value.Length == length) return value;
            if (value.Length > length)
            {
                // A leading zero the encoder could not strip.
                int extra = value.Length - length;
                // Only zero bytes may be dropped; a nonzero one means the value cannot fit the
                // length.
                for (int i = 0; i < extra; i++)
                    if (value[i] != 0) throw new FormatException("RSA key component too long.");
                byte[] trimmed = new byte[length];
                Buffer.BlockCopy(value, extra, trimmed, 0, length);
                return trimmed;
            }
            byte[] padded = new byte[length];
            // Copies to the right-hand end so the zeros are added at the front and the number
            // keeps its value.
            Buffer.BlockCopy(value, 0, padded, length - value.Length, value.Length);
            return padded;
        }

        // --- CSR (pairing) -------------------------------------------------

        /// <summary>
        /// Build a PKCS#10 certificate request for the pairing handshake.
        /// </summary>
        public static string CreateCsr(RSAParameters key, string commonName)
        {
            // The subject Name is a single RDN holding one attribute: CN as a UTF8String.
            byte[] subject = DerWriter.Sequence(DerWriter.Set(DerWriter.Sequence(
                OidCommonName, DerWriter.Utf8String(commonName))));

            // SubjectPublicKeyInfo: rsaEncryption with NULL parameters, and the key as a BIT
            // STRING wrapping the PKCS#1 modulus and exponent.
            byte[] spki = DerWriter.Sequence(
                DerWriter.Sequence(OidRsaEncryption, DerWriter.Null()),
                DerWriter.BitString(DerWriter.Sequence(
                    DerWriter.Integer(key.Modulus), DerWriter.Integer(key.Exponent))));

            // CertificationRequestInfo with version 0; the trailing [0] with no content is the
            // empty attributes set.
            byte[] info = DerWriter.Sequence(
                DerWriter.Integer(new byte[] { 0 }),
                subject,
                spki,
                DerWriter.Tagged(0xA0, new byte[0]));

            byte[] signature;
            // Signs the DER bytes of info with SHA-256 and PKCS#1 v1.5 padding, the pair named by
            // OidSha256WithRsa below.
            using (var rsa = CreateRsa(key))
                signature = rsa.SignData(info, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

            byte[] request = DerWriter.Sequence(info, DerWriter.Sequence(OidSha256WithRsa,
                DerWriter.Null()), DerWriter.BitString(signature));
            return EncodePem("CERTIFICATE REQUEST", request);
        }

        // --- Certificate assembly ------------------------------------------

        /// <summary>
        /// Attach the stored RSA key to the client certificate for the mutual-TLS
        /// handshake. Returns the certificate and, in method, the route that worked.
        /// </summary>
        /// <remarks>
        /// The attempts, in order:
        ///   1. X509Certificate2 + RSA via CopyWithPrivateKey; on Windows outside Mono
        ///      the result is then reloaded through a PFX round trip.
        ///   2. X509Certificate2 + RSACryptoServiceProvider via the PrivateKey property.
        /// </remarks>
        public static X509Certificate2 CreateClientCertificate(string certificatePem, string privateKeyPem, out string method)
        {
            // The PEM label is discarded, so any block label is accepted for the certificate.
            byte[] der = DecodePem(certificatePem, out string _);
            RSAParameters keyParams = ReadPrivateKey(privateKeyPem);
            // Collects one message per failed route for the final exception.
            var tried = new List<string>();

            try
            {
                // The parsed certificate and RSA are disposed at the end of the block;
                // CopyWithPrivateKey returns a separate certificate.
                using (var cert = new X509Certificate2(der))
                using (var rsa = CreateRsa(keyParams))
                {
                    X509Certificate2 withKey = cert.CopyWithPrivateKey(rsa);
                    // A copy with no key is disposed and the second route is tried, without adding
                    // anything to tried.
                    if (withKey.HasPrivateKey)
                    {
                        method = "CopyWithPrivateKey";
                        // On Windows outside Mono the certificate returned is the one loaded back
                        // from exported PFX bytes, marked exportable, and method becomes
                        // "CopyWithPrivateKey+PFX".
                        if (!IsMono && Environment.OSVersion.Platform == PlatformID.Win32NT)
                        {
                            byte[] pfx = withKey.Export(X509ContentType.Pfx);
                            var reloaded = new X509Certificate2(pfx, (string)null, X509KeyStorageFlags.Exportable);
                            withKey.Dispose();
                            method += "+PFX";
                            return reloaded;
                        }
                        return withKey;
                    }
                    withKey.Dispose();
                }
            }
            catch (Exception e) { tried.Add("CopyWithPrivateKey: " + e.Message); }

            try
            {
                var cert = new X509Certificate2(der);
                // The provider is not disposed because the returned certificate holds it as its
                // key.
                var csp = new RSACryptoServiceProvider();
                csp.PersistKeyInCsp = false;
                csp.ImportParameters(keyParams);
                cert.PrivateKey = csp;
                if (!cert.HasPrivateKey) throw new CryptographicException("key not attached");
                method = "PrivateKey";
                return cert;
            }
            catch (Exception e) { tried.Add("PrivateKey: " + e.Message); }

            // Reached when both routes fail, e.g. "(CopyWithPrivateKey: ...; PrivateKey: ...)".
            throw new CryptographicException("Could not attach the private key to the certificate (" + string.Join("; ", tried) + ").");
        }

        /// <summary>
        /// Confirm the certificate and key are a matching pair, by comparing the modulus
        /// each one carries.
        /// </summary>
        public static bool KeyMatchesCertificate(string certificatePem, string privateKeyPem)
        {
            // Any failure, including bad PEM, an unsupported key or a certificate whose public key
            // is not RSA, yields false.
            try
            {
                byte[] der = DecodePem(certificatePem, out string _);
                RSAParameters k = ReadPrivateKey(privateKeyPem);
                using (var cert = new X509Certificate2(der))
                using (var rsa = cert.GetRSAPublicKey())
                {
                    byte[] certModulus = rsa.ExportParameters(false).Modulus;
                    // Both moduli lose leading zeros first, so a sign byte or padding difference
                    // cannot cause a mismatch.
                    return Trim(certModulus).BytesEqual(Trim(k.Modulus));
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Keeps at least one byte: {0,0,5} becomes {5} and {0} stays {0}.
        /// </summary>
        private static byte[] Trim(byte[] value)
        {
            int i = 0;
            while (i < value.Length - 1 && value[i] == 0) i++;
            if (i == 0) return value;
            byte[] t = new byte[value.Length - i];
            Buffer.BlockCopy(value, i, t, 0, t.Length);
            return t;
        }

        private static bool BytesEqual(this byte[] a, byte[] b)
        {
            // Lengths first, then byte by byte.
            if (a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }

        // --- OIDs ----------------------------------------------------------

        private static readonly byte[] OidCommonName = DerWriter.Oid("2.5.4.3");
        /// <summary>
        /// rsaEncryption and sha256WithRSAEncryption, each held as a complete DER OID including tag
        /// and length.
        /// </summary>
        private static readonly byte[] OidRsaEncryption = DerWriter.Oid("1.2.840.113549.1.1.1");
        private static readonly byte[] OidSha256WithRsa = DerWriter.Oid("1.2.840.113549.1.1.11");
    }

    /// <summary>Just enough DER to walk an RSA private key.</summary>
    internal sealed class DerReader
    {
        /// <summary>
        /// Readers share one array and each covers the window from _pos up to _end.
        /// </summary>
        private readonly byte[] _data;
        private int _pos;
        private readonly int _end;

        public DerReader(byte[] data) : this(data, 0, data.Length) { }

        private DerReader(byte[] data, int start, int end)
        {
            _data = data;
            _pos = start;
            _end = end;
        }

        /// <summary>
        /// Returns a child reader bounded by the sequence contents and moves this reader past them,
        /// so the next read continues after the sequence.
        /// </summary>
        public DerReader ReadSequence()
        {
            int length = ReadHeader(0x30);
            var child = new DerReader(_data, _pos, _pos + length);
            _pos += length;
            return child;
        }

        public byte[] ReadInteger() { return ReadBytes(0x02); }
        public byte[] ReadOctetString() { return ReadBytes(0x04); }

        private byte[] ReadBytes(byte tag)
        {
            int length = ReadHeader(tag);
            var value = new byte[length];
            Buffer.BlockCopy(_data, _pos, value, 0, length);
            _pos += length;
            // Strip the sign byte so modulus is the true magnitude.
            if (tag == 0x02 && value.Length > 1 && value[0] == 0)
            {
                // Drops only one leading zero: a one-byte zero stays {0}.
                var trimmed = new byte[value.Length - 1];
                Buffer.BlockCopy(value, 1, trimmed, 0, trimmed.Length);
                return trimmed;
            }
            return value;
        }

        /// <summary>
        /// Short-form lengths are one byte; long form gives a byte count then the length, e.g. 0x82
        /// 0x01 0x0A means 266. Indefinite length and counts above 4 are rejected.
        /// </summary>
        private int ReadHeader(byte expectedTag)
        {
            if (_pos >= _end) throw new FormatException("DER: unexpected end of data.");
            byte tag = _data[_pos++];
            if (tag != expectedTag) throw new FormatException("DER: expected tag 0x" + expectedTag.ToString("X2") + ", found 0x" + tag.ToString("X2") + ".");
            int length = _data[_pos++];
            if ((length & 0x80) != 0)
            {
                int count = length & 0x7F;
                if (count == 0 || count > 4) throw new FormatException("DER: unsupported length.");
                length = 0;
                for (int i = 0; i < count; i++) length = (length << 8) | _data[_pos++];
            }
            // A negative length comes from a four-byte value with the top bit set; the bound keeps
            // every read inside this reader's window.
            if (length < 0 || _pos + length > _end) throw new FormatException("DER: length out of range.");
            return length;
        }
    }

    /// <summary>Just enough DER to build an RSA private key and a CSR.</summary>
    internal static class DerWriter
    {
        /// <summary>
        /// Children are already encoded, so they are concatenated in the given order and wrapped.
        /// </summary>
        public static byte[] Sequence(params byte[][] items) { return Tagged(0x30, Concat(items)); }
        public static byte[] Set(params byte[][] items) { return Tagged(0x31, Concat(items)); }
        public static byte[] Null() { return new byte[] { 0x05, 0x00 }; }
        public static byte[] Utf8String(string value) { return Tagged(0x0C, Encoding.UTF8.GetBytes(value ?? string.Empty)); }

        /// <summary>A raw bit string (used for a public key and a signature).</summary>
        public static byte[] BitString(byte[] content)
        {
            // The leading zero byte is the unused-bits count, since content is always whole bytes.
            byte[] full = new byte[content.Length + 1];
            Buffer.BlockCopy(content, 0, full, 1, content.Length);
            return Tagged(0x03, full);
        }

        /// <summary>An INTEGER from a big-endian unsigned magnitude (high bit cleared by a sign byte).</summary>
        public static byte[] Integer(byte[] unsignedBigEndian)
        {
            // Strips leading zeros but keeps one byte, then adds 0x00 if the high bit is set so
            // the value reads as positive: {0,0,0xC3} becomes 02 02 00 C3.
            int start = 0;
            while (start < unsignedBigEndian.Length - 1 && unsignedBigEndian[start] == 0) start++;
            int length = unsignedBigEndian.Length - start;
            bool needSignByte = (unsignedBigEndian[start] & 0x80) != 0;
            var content = new byte[length + (needSignByte ? 1 : 0)];
            Buffer.BlockCopy(unsignedBigEndian, start, content, needSignByte ? 1 : 0, length);
            return Tagged(0x02, content);
        }

        public static byte[] Oid(string dotted)
        {
            string[] parts = dotted.Split('.');
            // The first two arcs share one byte, 40 times the first plus the second: 2.5 gives
            // 0x55 and 1.2 gives 0x2A.
            var body = new List<byte> { (byte)(int.Parse(parts[0]) * 40 + int.Parse(parts[1])) };
            for (int i = 2; i < parts.Length; i++)
            {
                // Later arcs are base-128 with 0x80 on every byte but the last: 840 gives 0x86
                // 0x48 and 113549 gives 0x86 0xF7 0x0D.
                long v = long.Parse(parts[i]);
                // Low 7-bit groups come out first, so the stack reverses them into big-endian
                // order.
                var stack = new Stack<byte>();
                stack.Push((byte)(v & 0x7F));
                v >>= 7;
                while (v > 0) { stack.Push((byte)((v & 0x7F) | 0x80)); v >>= 7; }
                body.AddRange(stack);
            }
            return Tagged(0x06, body.ToArray());
        }

        public static byte[] Tagged(byte tag, byte[] content)
        {
            using (var ms = new System.IO.MemoryStream())
            {
                ms.WriteByte(tag);
                int length = content.Length;
                // Lengths under 128 use one byte; larger ones write 0x80 plus the count, then the
                // big-endian bytes, e.g. 300 becomes 0x82 0x01 0x2C.
                if (length < 0x80) ms.WriteByte((byte)length);
                else
                {
                    var count = new List<byte>();
                    while (length > 0) { count.Insert(0, (byte)(length & 0xFF)); length >>= 8; }
                    ms.WriteByte((byte)(0x80 | count.Count));
                    ms.Write(count.ToArray(), 0, count.Count);
                }
                ms.Write(content, 0, content.Length);
                return ms.ToArray();
            }
        }

        private static byte[] Concat(byte[][] items)
        {
            using (var ms = new System.IO.MemoryStream())
            {
                foreach (byte[] item in items) ms.Write(item, 0, item.Length);
                return ms.ToArray();
            }
        }
    }
}
