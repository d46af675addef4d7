/*
 * Declares an exception that keeps its code and an optional request id, a bare exception, and an
 * id/points/USD record.
 */
namespace ZalvoTo.Shared.Services;
public sealed class CalsaVexException(string code, Guid? requestId = null):Exception(code)
{public string Code=>code; public Guid? RequestId=>requestId;}
public sealed class UseCodexRequestedException:Exception;
public sealed record VelleLinPointPack(string Id,int Points,decimal Usd);
