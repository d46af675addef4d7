/*
 * Defines twelve pane values; a default or unset ProductionPane is None, because the first member
 * gets zero.
 */
namespace ZalvoTo.Shared.Services;

public enum ProductionPane
{
    None,
    Details,
    Program,
    Outputs,
    Artifact,
    Website,
    Project,
    Guides,
    Checks,
    Usage,
    Theme,
    Retry
}
