/*
 * Restores, refreshes and captures a Supabase auth session for a Blazor client, and exposes a busy
 * flag and a user-facing message for the UI. Initialization starts a one-time background recovery
 * that tries saved sessions, then a bridge session, then saved sessions again with backoff. Each
 * candidate is checked by the probe before the coordinator imports it and mirrors it back to
 * storage. Every background task captures a version number and a cancellation token, so any
 * version bump (cancel, sign-out, a new OAuth attempt) voids its later updates. RestorationSettled
 * fires whenever the visible state changes.
 */
using Supabase;using Supabase.Gotrue;
namespace ZalvoTo.Web.Services;
public sealed class SupabaseSessionCoordinator:IDisposable
{readonly object _gate=new();CancellationTokenSource _owner=new();long _version=1;Task _initialization;Task _recovery=Task.CompletedTask;Task<bool>? _refresh;readonly Supabase.Client _client;readonly BlazorSupabaseSessionHandler _sessionHandler;readonly IAuthSessionProbe _probe;readonly AuthRecoveryTiming _timing;
 /// <summary>
 /// _browserAttemptVersion marks the generation in which an external OAuth sign-in began, and
 /// _browserCompletedVersion marks the generation whose browser watch has ended. _mirroredToken is
 /// the access token that PersistSession last wrote.
 /// </summary>
 bool _visibleBusy,_disposed,_signedOut;DateTimeOffset _visibleUntil;long _browserAttemptVersion,_browserCompletedVersion;string? _mirroredToken;
 /// <summary>
 /// This is true only while a busy period is open and its VisibleWait deadline (8 s by default) has
 /// not passed, so the UI stops showing restoration even if the timeout task has not run yet.
 /// </summary>
 public string? RecoveryMessage{get;private set;}public bool IsRestoringSavedSession=>_visibleBusy&&DateTimeOffset.UtcNow<_visibleUntil;public event Action? RestorationSettled;
 /// <summary>
 /// Switches the session handler to coordinated restore; a null timing falls back to the defaults.
 /// </summary>
 public SupabaseSessionCoordinator(Supabase.Client client,BlazorSupabaseSessionHandler sessionHandler,IAuthSessionProbe probe,AuthRecoveryTiming? timing=null){_client=client;_sessionHandler=sessionHandler;_probe=probe;_timing=timing??new();_sessionHandler.UseCoordinatedRestore();}
 (long Version,CancellationToken Token)Current=>(Interlocked.Read(ref _version),_owner.Token);bool Owns(long version)=>!_disposed&&version==Interlocked.Read(ref _version);
 /// <summary>
 /// Subscriber exceptions are swallowed so that a failing UI handler cannot break the state change
 /// that raised the event.
 /// </summary>
 void Changed(){try{RestorationSettled?.Invoke();}catch{}}
 /// <summary>
 /// Opens a visible busy period and clears any old message. The fire-and-forget timer ends the
 /// period after VisibleWait, unless Settled or a version change ends it first.
 /// </summary>
 void Busy(long version){if(!Owns(version))return;_visibleBusy=true;_visibleUntil=DateTimeOffset.UtcNow+_timing.VisibleWait;RecoveryMessage=null;Changed();_=EndVisibleWaitAsync(version);}
 /// <summary>
 /// If the period is still open at the deadline, the busy flag drops and a slow-sign-in hint
 /// appears, but a message that is already set is kept.
 /// </summary>
 async Task EndVisibleWaitAsync(long version){await Task.Delay(_timing.VisibleWait);if(!Owns(version)||!_visibleBusy)return;_visibleBusy=false;RecoveryMessage??="Sign-in is taking longer than expected. You can retry without closing your Canvas.";Changed();}
 void Settled(long version,string?message=null){if(!Owns(version))return;_visibleBusy=false;RecoveryMessage=message;Changed();}
 /// <summary>
 /// Bumps the version and swaps the token source, so every running recovery, refresh and browser
 /// watch stops and cannot report back. The in-flight refresh is dropped so that the next
 /// BeginRefresh starts fresh. Changed runs outside the lock.
 /// </summary>
 public void CancelOutdatedRecovery(){lock(_gate){Interlocked.Increment(ref _version);_owner.Cancel();_owner.Dispose();_owner=new();_refresh=null;_visibleBusy=false;RecoveryMessage=null;_browserAttemptVersion=0;}Changed();}
 /// <summary>
 /// Initialization runs once per instance: the task is cached under the lock, so every later caller
 /// awaits the same task, including its failure.
 /// </summary>
 public Task EnsureInitializedAsync(){lock(_gate)return _initialization??=InitializeAsync();}
 /// <summary>
 /// Task.Yield hands the task back before any work, so the body runs outside the lock. Client
 /// initialization is bounded by RequestTimeout. Recovery then starts without being awaited, so
 /// initialization completes before saved sessions are checked.
 /// </summary>
 async Task InitializeAsync(){await Task.Yield();var (version,ct)=Current;Busy(version);try{await _client.InitializeAsync().WaitAsync(_timing.RequestTimeout,ct);if(!Owns(version))return;_recovery=RecoverAsync(version,ct);}catch(Exception ex) when(ex is OperationCanceledException or TimeoutException){Settled(version,"Account connection is delayed. Please retry sign-in.");}}
 /// <summary>
 /// A usable session returns true at once and starts a background refresh if it expires within two
 /// minutes. Otherwise the method waits up to two seconds for recovery, then refreshes only when a
 /// refresh token exists. Without requireAuthenticatedUser, an anonymous result still counts as
 /// success, as it does after an explicit sign-out.
 /// </summary>
 public async Task<bool>EnsureSessionAsync(bool requireAuthenticatedUser=false){await EnsureInitializedAsync();if(_disposed)return false;var s=_client.Auth.CurrentSession;if(AuthSessionProbe.IsUsable(s)){if(AuthSessionProbe.Expiry(s)<=DateTimeOffset.UtcNow.AddMinutes(2))BeginRefresh();return true;}if(_signedOut)return !requireAuthenticatedUser;if(!_recovery.IsCompleted){try{await _recovery.WaitAsync(TimeSpan.FromSeconds(2));}catch(TimeoutException){}}s=_client.Auth.CurrentSession;if(AuthSessionProbe.IsUsable(s))return true;if(s?.RefreshToken!=null)await BeginRefresh();return AuthSessionProbe.IsUsable(_client.Auth.CurrentSession)||!requireAuthenticatedUser;}
 public async Task<bool>RecheckSavedSignInAsync(){await EnsureInitializedAsync();return await BeginRefresh();}
 public async Task<bool>RefreshSessionAsync(bool requireAuthenticatedUser=false){await EnsureInitializedAsync();return await BeginRefresh()||!requireAuthenticatedUser;}
 /// <summary>
 /// Concurrent callers share an unfinished refresh, and a completed one is replaced. After sign-out
 /// or Dispose, no refresh starts.
 /// </summary>
 Task<bool>BeginRefresh(){lock(_gate){if(_disposed||_signedOut)return Task.FromResult(false);if(_refresh is{IsCompleted:false} inFlight)return inFlight;var(version,ct)=Current;return _refresh=RefreshAsync(version,ct);}}
 /// <summary>
 /// Re-verifies the client's current session with force. A rejection asks the user to sign in
 /// again, transient failures report a delay and keep the saved sign-in, and storage errors fail
 /// quietly.
 /// </summary>
 async Task<bool>RefreshAsync(long version,CancellationToken ct){await Task.Yield();var current=_client.Auth.CurrentSession;if(current==null||!Owns(version))return false;try{return await CommitVerifiedAsync(current,true,version,ct);}catch(AuthSessionRejectedException){Settled(version,"Sign in again to reconnect this account.");return false;}catch(Exception ex) when(ex is OperationCanceledException or TimeoutException or HttpRequestException){Settled(version,"Account connection is delayed. Your saved sign-in has not been deleted.");return false;}catch(Exception ex) when(ex is IOException or UnauthorizedAccessException){return false;}}
 /// <summary>
 /// Attempts run in this order: the first saved candidate that this instance has not already
 /// mirrored (unforced), then the bridge session (forced), then each saved candidate with backoff.
 /// </summary>
 async Task RecoverAsync(long version,CancellationToken ct){await Task.Yield();var saved=_sessionHandler.GetPersistedSessionCandidates().Where(s=>!string.IsNullOrWhiteSpace(s.AccessToken)&&!string.IsNullOrWhiteSpace(s.RefreshToken)).ToArray();var mirrored=saved.FirstOrDefault(s=>!string.Equals(_mirroredToken,s.AccessToken,StringComparison.Ordinal));if(mirrored!=null&&await VerifyAndCommitAsync(mirrored,false,version,ct))return;if(ct.IsCancellationRequested)return;try{using var bounded=CancellationTokenSource.CreateLinkedTokenSource(ct);bounded.CancelAfter(_timing.RequestTimeout);var bridged=await _sessionHandler.LoadSessionFromBridgeAsync(bounded.Token);if(bridged!=null&&await VerifyAndCommitAsync(bridged,true,version,ct))return;}catch(Exception ex) when(ex is HttpRequestException or IOException or OperationCanceledException or TimeoutException or UnauthorizedAccessException)
 {
 }
 // With delays of 2, 5 and 15 s: candidate 0 fails and the loop waits 2 s, candidate 1 fails and
 // it waits 5 s, candidate 2 fails and it waits 15 s, then candidate 3 fails and the loop breaks.
 // So at most four are tried here, and only index 0 is checked without force.
 foreach(var (candidate,index)in saved.Select((s,i)=>((s,i))))
 {
 if(ct.IsCancellationRequested)break;if(await VerifyAndCommitAsync(candidate,index>0,version,ct))return;if(index<_timing.RetryDelays.Length&&await Delay(_timing.RetryDelays[index],ct))continue;break;
 }
 // If an OAuth attempt in this generation has not finished its watch, polling takes over with no
 // baseline tokens, so any bridge session counts as new.
 if(_browserAttemptVersion==version&&_browserCompletedVersion!=version){_=WatchBrowserAsync(version,ct,null,null);return;}
 // Saved sessions that all failed are written back unless the probe recorded a server rejection,
 // and the user is asked to reconnect.
 if(Owns(version)&&!ct.IsCancellationRequested&&saved.Length>0){if(!_probe.HasServerRejection)_sessionHandler.SaveSession(saved[0]);Settled(version,"Open ZalvoTo to reconnect this account.");}
 else if(Owns(version)&&!ct.IsCancellationRequested)Settled(version);
 }
 /// <summary>
 /// A failure of one candidate becomes false, so callers can move on to the next source.
 /// </summary>
 async Task<bool>VerifyAndCommitAsync(Session candidate,bool force,long version,CancellationToken ct){try{return await CommitVerifiedAsync(candidate,force,version,ct);}catch(Exception ex) when(ex is HttpRequestException or IOException or OperationCanceledException or TimeoutException or UnauthorizedAccessException or AuthSessionRejectedException){return false;}}
 /// <summary>
 /// Verification is bounded by RequestTimeout, and a result that arrives after the timeout or after
 /// a version change is discarded. On success the session is imported and mirrored to storage, the
 /// signed-out flag is cleared, and the busy period settles.
 /// </summary>
 async Task<bool>CommitVerifiedAsync(Session candidate,bool force,long version,CancellationToken ct){if(!Owns(version)||ct.IsCancellationRequested)return false;using var bounded=CancellationTokenSource.CreateLinkedTokenSource(ct);bounded.CancelAfter(_timing.RequestTimeout);var verified=await _probe.VerifyAsync(candidate,force,bounded.Token);if(verified==null||bounded.IsCancellationRequested||!Owns(version))return false;_client.Auth.ImportSession(verified);PersistSession(verified);_signedOut=false;Settled(version);return true;}
 /// <summary>
 /// Returns false when cancelled, which ends the retry loop.
 /// </summary>
 static async Task<bool>Delay(TimeSpan delay,CancellationToken ct){try{await Task.Delay(delay,ct);return true;}catch(OperationCanceledException){return false;}}
 /// <summary>
 /// Starts a new generation and records the bridge's current session as a baseline before watching.
 /// If the bridge cannot be read within RequestTimeout, the caller gets an IOException.
 /// </summary>
 public async Task ExpectExternalOAuthCallbackAsync(){await EnsureInitializedAsync();CancelOutdatedRecovery();_signedOut=false;var(version,ct)=Current;Busy(version);Session? savedBridgeSession=null;try{using var timeout=CancellationTokenSource.CreateLinkedTokenSource(ct);timeout.CancelAfter(_timing.RequestTimeout);await _sessionHandler.WaitForPendingMirrorAsync(timeout.Token);savedBridgeSession=await _sessionHandler.LoadSessionFromBridgeAsync(timeout.Token);}catch(Exception ex) when(ex is HttpRequestException or IOException or OperationCanceledException){Settled(version,"The previous sign-in is still settling. Please retry shortly.");throw new IOException("The previous sign-in is still settling. Please retry shortly.",ex);}if(!Owns(version))return;_browserAttemptVersion=version;_recovery=WatchBrowserAsync(version,ct,savedBridgeSession?.AccessToken,savedBridgeSession?.RefreshToken);}
 async Task WatchBrowserAsync(long version,CancellationToken ct,string? oldAccess,string? oldRefresh)
 {
 // The finally block marks this generation's watch as finished, so RecoverAsync will not start
 // another watch for it.
 try
 {
 // With a BrowserWait of 10 minutes and a 1.5 s interval, this allows about 400 polls, fewer when
 // each load takes time.
 var until=DateTimeOffset.UtcNow+_timing.BrowserWait;
 while(Owns(version)&&!ct.IsCancellationRequested&&DateTimeOffset.UtcNow<until)
 {
 using var bounded=CancellationTokenSource.CreateLinkedTokenSource(ct);bounded.CancelAfter(_timing.RequestTimeout);Session? bridged=null;
 try{bridged=await _sessionHandler.LoadSessionFromBridgeAsync(bounded.Token);}catch(Exception ex) when(ex is HttpRequestException or IOException or OperationCanceledException or TimeoutException)
 {
 }
 // A bridge session is accepted only when its access or refresh token differs from the baseline,
 // so the pre-existing session is not mistaken for the new sign-in.
 if(Owns(version)&&bridged!=null&&(bridged.AccessToken!=oldAccess||bridged.RefreshToken!=oldRefresh)&&await VerifyAndCommitAsync(bridged,true,version,ct))return;
 // Cancellation during this wait throws and is swallowed below, which ends the watch without a
 // message.
 await Task.Delay(_timing.PollInterval,ct);
 }
 if(Owns(version)&&!ct.IsCancellationRequested)Settled(version,"Sign-in did not finish. Please try again.");
 }
 catch(OperationCanceledException)
 {
 }
 finally{if(Owns(version))_browserCompletedVersion=version;}
 }
 /// <summary>
 /// Accepts only the backend's own /auth/v1/callback URL. The non-short-circuit | makes both
 /// parameter lookups run, so an error with no description shows just the error value. After those
 /// checks the verifier is saved; with storeSession false the method stops there and returns false.
 /// Code-exchange failures surface as InvalidOperationException, and bridge delays as IOException.
 /// </summary>
 public async Task<bool>CaptureSessionFromUrlAsync(Uri uri,bool storeSession=true){if(!Uri.TryCreate(_client.BackendUrl,UriKind.Absolute,out var expected)||!string.Equals(expected.Scheme,uri.Scheme,StringComparison.OrdinalIgnoreCase)||!string.Equals(expected.Authority,uri.Authority,StringComparison.OrdinalIgnoreCase)||uri.AbsolutePath.TrimEnd('/')!="/auth/v1/callback")return false;if(TryParameter(uri,"error",out var error)|TryParameter(uri,"error_description",out var description)){Settled(Current.Version,string.IsNullOrWhiteSpace(description)?error:$"{error}: {description}");return false;}string? verifier,authorizationCode;try{verifier=await _sessionHandler.SaveTypedOAuthPkceVerifierAsync(storeSession,default);authorizationCode=AuthRedirectInterop.TryGetCurrentAuthorizationCode();}catch(Exception ex) when(ex is HttpRequestException or IOException or OperationCanceledException or TimeoutException){Settled(Current.Version,"The previous sign-in is still settling. Please retry shortly.");throw new IOException("The previous sign-in is still settling. Please retry shortly.",ex);}if(string.IsNullOrWhiteSpace(verifier)){Settled(Current.Version,"This sign-in page expired before the verifier reached the secure bridge. Please retry from the app.");return false;}if(string.IsNullOrWhiteSpace(authorizationCode)){Settled(Current.Version,"Open your Google link in Safari from Mail, not a protected in-app browser.");return false;}if(!storeSession)return false;try{await _client.Auth.ExchangeCodeForSession(verifier,authorizationCode);}catch(Exception ex){Settled(Current.Version,"This Google link could not be completed. Return to the app and start sign-in again.");throw new InvalidOperationException("This Google link could not be completed. Return to the app and start sign-in again.",ex);}var session=_client.Auth.CurrentSession;if(session==null){Settled(Current.Version,"Google did not return a valid session. Please try again.");return false;}return await VerifyAndCommitAsync(session,true,Current.Version,_owner.Token);}
 public Task StoreOAuthPkceVerifierAsync(string verifier,bool requireBridge=false)=>_sessionHandler.SaveOAuthPkceVerifierAsync(verifier,requireBridge);

 /// <summary>
 /// Skips an unusable session and the token already mirrored, so repeated commits of one session do
 /// not rewrite storage.
 /// </summary>
 public void PersistSession(Session? session){if(session==null||!AuthSessionProbe.IsUsable(session)||session.AccessToken==_mirroredToken)return;_mirroredToken=session.AccessToken;_sessionHandler.SaveSession(session);}
 /// <summary>
 /// The signed-out flag blocks refreshes and lets EnsureSessionAsync return without recovery, until
 /// a later commit or OAuth attempt clears it.
 /// </summary>
 public async Task ClearPersistedSessionAsync(){CancelOutdatedRecovery();_signedOut=true;await _sessionHandler.ClearPersistedSessionForExplicitSignOutAsync();Settled(Current.Version);}
 /// <summary>
 /// Query and fragment pairs are searched together. A name that appears twice with a value returns
 /// false, as in ?error=a#error=b. Plus signs in values decode as spaces.
 /// </summary>
 static bool TryParameter(Uri uri,string name,out string value){value="";foreach(var part in (uri.Query.TrimStart('?')+"&"+uri.Fragment.TrimStart('#')).Split('&',StringSplitOptions.RemoveEmptyEntries)){var i=part.Split('=',2);if(Uri.UnescapeDataString(i[0])!=name||i.Length!=2)continue;if(value.Length>0)return false;value=Uri.UnescapeDataString(i[1].Replace('+',' '));}return value.Length>0;}
 /// <summary>
 /// Setting _disposed makes Owns false, so pending tasks stop reporting.
 /// </summary>
 public void Dispose(){_disposed=true;_owner.Cancel();_owner.Dispose();}
}
