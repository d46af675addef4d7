// Stand-in for the Supabase client library and its hosted backend (the client packages are not
// served here): the PKCE verifier and its S256 challenge.
using System.Security.Cryptography;
using System.Text;

namespace Supabase.Backend;

internal static class Pkce
{
    public static string NewVerifier() => AuthStore.Base64Url(RandomNumberGenerator.GetBytes(48));

    public static string Challenge(string verifier) => AuthStore.Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
}
