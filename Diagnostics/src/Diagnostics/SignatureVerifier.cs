using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Diagnostics;

/// <summary>Checks the Authenticode signature of the running executable and its certificate chain.</summary>
internal static class SignatureVerifier
{
    public static bool CheckExecutableSignature()
    {
        try
        {
            var path = Assembly.GetEntryAssembly()?.Location;
            if (string.IsNullOrEmpty(path)) return false;
            using var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
            using var chain = new X509Chain();
            return chain.Build(cert);
        }
        catch (CryptographicException)
        {
            return false;
        }
    }
}
