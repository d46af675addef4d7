// Stand-in for the Supabase client library and its hosted backend (the client packages are not
// served here): the error the auth calls raise.
namespace Supabase.Gotrue.Exceptions;

public class GotrueException(string message) : Exception(message);
