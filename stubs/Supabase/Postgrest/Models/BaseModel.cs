// Stand-in for the Supabase client library and its hosted backend (the client packages are not
// served here): the base of every table model.
namespace Supabase.Postgrest.Models;

public abstract class BaseModel;
