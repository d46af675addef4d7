/*
 * Declares log category names and a five-level LogLevel; because Microsoft.Extensions.Logging is
 * imported and also defines a LogLevel, any file that uses both namespaces must qualify which one
 * it means.
 */
using Microsoft.Extensions.Logging;

namespace ZalvoTo.Shared.System;

public static class LogCategories
{
    public const string ConceptEngine = "ConceptEngine";
    public const string ConceptRuntime = "ConceptRuntime";
    public const string MemoryContext = "MemoryContext";
    public const string NativeFunction = "NativeFunction";
    public const string LibraryImporter = "LibraryImporter";
    public const string VectorSearch = "VectorSearch";
    public const string AgentSystem = "AgentSystem";
    public const string ToolSystem = "ToolSystem";
    public const string Orchestrator = "Orchestrator";
    public const string Visualization = "Visualization";
    public const string UI = "UI";
}

public enum LogLevel
{
    Debug,
    Info,
    Warning,
    Error,
    Critical
}
