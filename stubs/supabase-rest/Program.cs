// Stand-in for the REST endpoint of the app's Supabase project (the hosted project cannot be had
// here), for the one request the app sends to {Supabase:Url}/rest/v1 over plain HTTP instead of
// through the client library: LaunchLeadCaptureService's insert into email_leads. The accounts,
// sessions and boards stay with the in-process client stand-in (stubs/Supabase), which keys its
// state on the URL string and sends nothing there, so Supabase:Url may point at this server.
//
//   dotnet run --project stubs/supabase-rest/SupabaseRest.csproj -- --urls http://127.0.0.1:5480 [--origins <app origin>[,<app origin>]]

SupabaseRest.RestServer.Create(args).Run();
