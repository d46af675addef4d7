/*
 * Builds a node at x, y from text, or returns null.
 */
using ZalvoTo.Core.Models;

namespace ZalvoTo.Core.Interfaces
{
    public interface IUrlEmbedNodeFactory
    {
        NodeModel? TryCreateFromText(string text, double x, double y);
    }
}
