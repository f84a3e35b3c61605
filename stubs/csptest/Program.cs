// Stand-in for CryptoPro CSP's csptest, for ZennoZo.Signing's CsptestCms (Signing:Strategy = Csptest,
// Signing:CsptestPath = the built stubs/csptest program). It takes the arguments CsptestCms builds:
//   -sfsign -sign -in <file> -out <file> -my|-MY <thumbprint> [-add] [-addsigtime] [-detached] [-password <PIN>] [-silent]
// signs the file with that certificate from CurrentUser\My (-my) or LocalMachine\My (-MY) through .NET's
// SignedCms (RSA/ECDSA here instead of GOST), writes the DER CMS (attached, or detached with -detached;
// -add puts the certificate in, -addsigtime the signing time) and ends like csptest: exit code 0 and
// "[ErrorCode: 0x00000000]", or exit code 1 and the CryptoAPI error code that CsptestCms reads:
// 0x80092004 (CRYPT_E_NOT_FOUND) for an unknown thumbprint, 0x80090016 (NTE_BAD_KEYSET) for a certificate
// without its private key, 0x80070002 for a missing input file, 0x80070057 for bad arguments.
// The PIN is taken and never printed: keys in the .NET stores here have none.
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;

const int NotFound = unchecked((int)0x80092004), BadKeyset = unchecked((int)0x80090016),
    NoFile = unchecked((int)0x80070002), BadArgs = unchecked((int)0x80070057), Fail = unchecked((int)0x80004005);

Console.WriteLine("csptest stand-in (ZennoZo stubs): CMS through SignedCms over the .NET X509 stores");
string? input = null, output = null, thumbprint = null;
var location = StoreLocation.CurrentUser;
bool sfsign = false, sign = false, add = false, addTime = false, detached = false, silent = false;
for (var i = 0; i < args.Length; i++)
{
    string? Next() => i + 1 < args.Length ? args[++i] : null;
    switch (args[i])
    {
        case "-sfsign": sfsign = true; break;
        case "-sign": sign = true; break;
        case "-in": input = Next(); break;
        case "-out": output = Next(); break;
        case "-my": thumbprint = Next(); location = StoreLocation.CurrentUser; break;
        case "-MY": thumbprint = Next(); location = StoreLocation.LocalMachine; break;
        case "-add": add = true; break;
        case "-addsigtime": addTime = true; break;
        case "-detached": detached = true; break;
        case "-password": Next(); break;
        case "-silent": silent = true; break;
        default: return End(BadArgs, $"Unknown option: {args[i]}");
    }
}
if (!sfsign || !sign || input is null || output is null || string.IsNullOrWhiteSpace(thumbprint))
    return End(BadArgs, "Usage: csptest -sfsign -sign -in <file> -out <file> -my|-MY <thumbprint> [-add] [-addsigtime] [-detached] [-password <PIN>] [-silent]");
if (!File.Exists(input)) return End(NoFile, $"Cannot open input file {input}");

var wanted = string.Concat(thumbprint.Where(Uri.IsHexDigit)).ToUpperInvariant();
X509Certificate2? cert;
try
{
    using var store = new X509Store(StoreName.My, location);
    store.Open(OpenFlags.ReadOnly | OpenFlags.OpenExistingOnly);
    cert = store.Certificates.Find(X509FindType.FindByThumbprint, wanted, validOnly: false).FirstOrDefault();
}
catch (CryptographicException e)
{
    Console.WriteLine($"Cannot open the {location}\\My store: {e.Message}");
    cert = null;
}
if (cert is null) return End(NotFound, $"Certificate {wanted} not found in {location}\\My");
if (!cert.HasPrivateKey) return End(BadKeyset, $"Certificate {wanted} has no private key (keyset does not exist)");

Console.WriteLine($"Signing data from {input} with {cert.Subject}");
try
{
    var signer = new CmsSigner(SubjectIdentifierType.IssuerAndSerialNumber, cert)
    {
        IncludeOption = add ? X509IncludeOption.EndCertOnly : X509IncludeOption.None,
    };
    if (addTime) signer.SignedAttributes.Add(new Pkcs9SigningTime(DateTime.UtcNow));
    var cms = new SignedCms(new ContentInfo(File.ReadAllBytes(input)), detached);
    cms.ComputeSignature(signer, silent);
    File.WriteAllBytes(output, cms.Encode());
}
catch (CryptographicException e)
{
    return End(e.HResult < 0 && e.HResult != -2146233296 ? e.HResult : Fail, "Signing failed: " + e.Message);
}
Console.WriteLine($"Signed message is created: {output}");
return End(0, null);

static int End(int code, string? message)
{
    if (message is not null) Console.WriteLine(message);
    Console.WriteLine($"[ErrorCode: 0x{code:X8}]");
    return code == 0 ? 0 : 1;
}
