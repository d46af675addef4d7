// Stand-in for the Supabase client library and its hosted backend (the client packages are not
// served here): where the auth client keeps its session between runs.
namespace Supabase.Gotrue.Interfaces;

public interface IGotrueSessionPersistence<TSession> where TSession : Session
{
    void SaveSession(TSession session);

    void DestroySession();

    TSession? LoadSession();
}
