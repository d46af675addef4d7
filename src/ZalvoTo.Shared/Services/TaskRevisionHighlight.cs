/*
 * An immutable record grouping a root Guid, an owner string and scene ids.
 */
using System;
using System.Collections.Generic;
using ZalvoTo.Shared.System;

namespace ZalvoTo.Shared.Services;

public sealed record TaskRevisionHighlight(
    Guid RootId,
    string Owner,
    IReadOnlyList<string> SceneIds);
