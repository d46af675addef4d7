/*
 * Immutable records carry service status with packs and catalog, a prompt, and a decision.
 */
using System.Net.Http.Json;
using Microsoft.JSInterop;
namespace ZalvoTo.Shared.Services;
public sealed record CalsaVexModel(string Id,string Label,string Mode,int Points,string[]Sizes,int?Seconds);
/// <summary>
/// Unavailable builds a fresh instance on each access: not ready, unauthenticated, no balance,
/// empty packs and catalog.
/// </summary>
public sealed record CalsaVexStatus(bool Ready,bool Authenticated,int?Balance,bool CheckoutReady,VelleLinPointPack[]Packs,CalsaVexModel[]Catalog)
{public static CalsaVexStatus Unavailable=>new(false,false,null,false,[],[]);}
public sealed record CalsaVexPrompt(string Reason,string Mode,int Points,bool IsTask,bool AllowCodex,bool CanContinue);
public sealed record CalsaVexDecision(string Action,int Limit=0);
