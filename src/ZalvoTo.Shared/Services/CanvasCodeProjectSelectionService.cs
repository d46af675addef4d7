/*
 * Records for a Canvas code project: the requested spec, a bound project with its ids and relative
 * path, and a selection pairing a key with a binding.
 */
namespace ZalvoTo.Shared.Services;
public sealed record CanvasCodeProjectSpec(string Key,string Title,string Purpose,string Kind,string ExistingId="");
public sealed record CanvasCodeProjectBinding(Guid Id,Guid BusinessId,Guid OwnerProposalId,string Key,string Title,string Purpose,string Kind,string RelativePath);
public sealed record CanvasCodeProjectSelection(string Key,CanvasCodeProjectBinding Project);
