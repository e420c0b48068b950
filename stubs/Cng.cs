// Замена Windows CNG (CngKey, ECDsaCng) для сборки вне Windows: в Mono этих классов нет.
// Только то, что вызывает программа: ключ ECDSA P-256, его экспорт и импорт в формате
// блобов CNG (магия, размер ключа 32, X, Y и D в закрытом блобе), подпись SHA-256 r||s.
// Вычисления ECDSA выполняет BouncyCastle. Собирается только при '$(OS)' != 'Windows_NT'.
using System.IO;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;

namespace System.Security.Cryptography
{
    internal sealed class CngKey : IDisposable
    {
        private const uint PublicMagic = 0x31534345; // BCRYPT_ECDSA_PUBLIC_P256_MAGIC
        private const uint PrivateMagic = 0x32534345; // BCRYPT_ECDSA_PRIVATE_P256_MAGIC
        private static readonly X9ECParameters Curve = ECNamedCurveTable.GetByName("P-256");
        internal static readonly ECDomainParameters Domain = new ECDomainParameters(Curve.Curve, Curve.G, Curve.N, Curve.H);
        internal ECPublicKeyParameters Public;
        internal ECPrivateKeyParameters Private;

        /// <summary>
        /// Ignores all three arguments and always makes an in-memory ECDSA P-256 pair, whereas the
        /// Windows CngKey.Create takes the curve from the algorithm and persists a key when keyName
        /// is given.
        /// </summary>
        public static CngKey Create(CngAlgorithm algorithm, string keyName, CngKeyCreationParameters creationParameters)
        {
            ECKeyPairGenerator generator = new ECKeyPairGenerator("ECDSA");
            generator.Init(new ECKeyGenerationParameters(Domain, new SecureRandom()));
            AsymmetricCipherKeyPair pair = generator.GenerateKeyPair();
            return new CngKey { Public = (ECPublicKeyParameters)pair.Public, Private = (ECPrivateKeyParameters)pair.Private };
        }

        public static CngKey Import(byte[] keyBlob, CngKeyBlobFormat format)
        {
            bool isPrivate = format == CngKeyBlobFormat.EccPrivateBlob;
            if (keyBlob.Length != 8 + (isPrivate ? 96 : 64) || BitConverter.ToUInt32(keyBlob, 0) != (isPrivate ? PrivateMagic : PublicMagic) || BitConverter.ToInt32(keyBlob, 4) != 32)
                throw new CryptographicException("Неверный блоб ключа ECDSA P-256.");
            CngKey key = new CngKey();
            key.Public = new ECPublicKeyParameters(Domain.Curve.CreatePoint(Number(keyBlob, 8), Number(keyBlob, 40)), Domain);
            if (isPrivate) key.Private = new ECPrivateKeyParameters(Number(keyBlob, 72), Domain);
            return key;
        }

        public byte[] Export(CngKeyBlobFormat format)
        {
            bool isPrivate = format == CngKeyBlobFormat.EccPrivateBlob;
            // Here a private blob is refused only when D is absent, whereas Windows CngKey refuses
            // a private blob unless the key's export policy allows plaintext export.
            if (isPrivate && Private == null) throw new CryptographicException("Закрытый ключ недоступен.");
            using (MemoryStream blob = new MemoryStream())
            {
                blob.Write(BitConverter.GetBytes(isPrivate ? PrivateMagic : PublicMagic), 0, 4);
                blob.Write(BitConverter.GetBytes(32), 0, 4);
                Org.BouncyCastle.Math.EC.ECPoint q = Public.Q.Normalize();
                Write(blob, q.AffineXCoord.ToBigInteger());
                Write(blob, q.AffineYCoord.ToBigInteger());
                if (isPrivate) Write(blob, Private.D);
                return blob.ToArray();
            }
        }

        public void Dispose() { }

        internal static BigInteger Number(byte[] data, int offset) { return new BigInteger(1, data, offset, 32); }
        internal static void Write(Stream stream, BigInteger value) { stream.Write(BigIntegers.AsUnsignedByteArray(32, value), 0, 32); }
    }

    internal sealed class ECDsaCng : IDisposable
    {
        private readonly CngKey key;

        public ECDsaCng(CngKey key) { this.key = key; }

        // Программа задаёт только CngAlgorithm.Sha256; подпись и проверка всегда считают SHA-256.
        public CngAlgorithm HashAlgorithm { get; set; }

        public byte[] SignData(byte[] data)
        {
            ECDsaSigner signer = new ECDsaSigner();
            signer.Init(true, new ParametersWithRandom(key.Private, new SecureRandom()));
            BigInteger[] rs = signer.GenerateSignature(Hash(data));
            using (MemoryStream signature = new MemoryStream())
            {
                CngKey.Write(signature, rs[0]);
                CngKey.Write(signature, rs[1]);
                return signature.ToArray();
            }
        }

        public bool VerifyData(byte[] data, byte[] signature)
        {
            if (signature.Length != 64) return false;
            ECDsaSigner signer = new ECDsaSigner();
            signer.Init(false, key.Public);
            return signer.VerifySignature(Hash(data), CngKey.Number(signature, 0), CngKey.Number(signature, 32));
        }

        public void Dispose() { }

        private static byte[] Hash(byte[] data) { using (SHA256 sha = SHA256.Create()) return sha.ComputeHash(data); }
    }
}
