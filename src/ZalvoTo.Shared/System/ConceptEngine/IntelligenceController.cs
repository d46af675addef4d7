/*
 * Creates and owns the concept engine: a NativeFunctionEngine, an empty KnowledgeBase, a
 * LibraryImporter that imports System.Math static methods, and a ConceptRuntime built over the
 * function engine and the knowledge base. The constructor runs Initialize straight away, so all
 * four properties are set once construction returns. RunSimulation logs its input, then runs a
 * fixed SET/SET/ADD sequence that is the same for any text. The variable helpers turn a name into
 * a domain-2 concept ID and read or write that ID in the runtime's memory.
 */
using System;
using System.Collections.Generic;

namespace ZalvoTo.Shared.System.ConceptEngine;

/// <summary>
/// Main entry point for the Intelligence Engine.
/// Ties together Memory, Logic, and Knowledge layers.
/// </summary>
public class IntelligenceController
{
    public NativeFunctionEngine FunctionEngine { get; private set; }
    public KnowledgeBase KnowledgeBase { get; private set; }
    public ConceptRuntime Runtime { get; private set; }
    public LibraryImporter Importer { get; private set; }
    
    /// <summary>
    /// Memory is read through Runtime on each access rather than stored separately.
    /// </summary>
    public MemoryContext Memory => Runtime.Memory;

    public bool IsInitialized { get; private set; }

    public event Action<string>? OnLog;
    public event Action<ulong, object?>? OnVariableChanged;

    /// <summary>
    /// The null! assignments are replaced inside Initialize. No handler can be attached to OnLog
    /// before the constructor returns, so the startup lines reach only the console.
    /// </summary>
    public IntelligenceController()
    {
        FunctionEngine = null!;
        KnowledgeBase = null!;
        Runtime = null!;
        Importer = null!;
        Initialize();
    }

    private void Initialize()
    {
        Log("Initializing Intelligence Engine...");

        // 1. Setup Native Function Engine
        FunctionEngine = new NativeFunctionEngine();
        Log($"  - NativeFunctionEngine: {FunctionEngine.Count} built-in functions");

        // 2. Setup Knowledge Base
        KnowledgeBase = new KnowledgeBase();
        Importer = new LibraryImporter(FunctionEngine);
        
        // Import Math library (Optional, but good for showing dynamic growth)
        int mathImports = Importer.ImportStaticMethods(typeof(Math), 3, 3);
        Log($"  - System.Math: {mathImports} functions imported");

        // 3. Setup Runtime
        Runtime = new ConceptRuntime(FunctionEngine, KnowledgeBase);
        
        // Hook up runtime events
        Runtime.OnConceptExecuting += (id, name) => Log($"[EXEC] {name} ({ConceptIdBuilder.ToHexString(id)})");
        
        // Set only after every component exists and the runtime hook is attached.
        IsInitialized = true;
        Log("Intelligence Engine initialized successfully!");
    }

    /// <summary>
    /// Run a command simulation (Mocking LLM output for now)
    /// </summary>
    public void RunSimulation(string description)
    {
        Log($"[INPUT]: " + description);
        
        // MOCK: AI translating "Calculate 10 + 20" into Concept Sequence
        var sequence = MockLlmTranslate(description);
        
        Log($"[COMPILED]: {sequence.Count} instructions");
        Runtime.ExecuteSequence(sequence);
        
        Log("[COMPLETE]");
    }

    private List<ulong> MockLlmTranslate(string command)
    {
        // This simulates what an LLM would output as Concept IDs
        // SET var_a = 10; SET var_b = 20; ADD var_a, var_b -> var_c
        
        var sequence = new List<ulong>();
        
        // The domain argument matches the switch in CodeAbstractionService, where 3 is an action
        // and 2 is an object.
        ulong setId = ConceptIdBuilder.CreateIdFromSignature("SET", 3, 1, 0);
        ulong addId = ConceptIdBuilder.CreateIdFromSignature("ADD", 3, 3, 0);
        ulong varA = ConceptIdBuilder.CreateIdFromSignature("VAR_A", 2, 1, 0);
        ulong varB = ConceptIdBuilder.CreateIdFromSignature("VAR_B", 2, 1, 0);
        ulong varC = ConceptIdBuilder.CreateIdFromSignature("VAR_C", 2, 1, 0);
        
        ulong lit10 = ConceptIdBuilder.CreateIdFromSignature("LIT_10", 2, 1, 0);
        ulong lit20 = ConceptIdBuilder.CreateIdFromSignature("LIT_20", 2, 1, 0);
        
        // Pre-seed memory with literals
        Memory.SetVariable(lit10, 0, 10);
        // The literals are written into memory on every call, before ExecuteSequence runs.
        Memory.SetVariable(lit20, 0, 20);

        // Add to sequence
        sequence.Add(setId); sequence.Add(varA); sequence.Add(lit10);
        sequence.Add(setId); sequence.Add(varB); sequence.Add(lit20);
        // The sequence holds ten IDs: two groups of three for SET, then a group of four for ADD.
        sequence.Add(addId); sequence.Add(varA); sequence.Add(varB); sequence.Add(varC);
        
        return sequence;
    }

    public object? GetVariableValue(string name)
    {
        // This uses the same formula as the mock variables, so GetVariableValue("VAR_C") reads the
        // slot that the simulated ADD writes to; the name must match exactly.
        ulong id = ConceptIdBuilder.CreateIdFromSignature(name, 2, 1, 0);
        return Memory.GetVariable(id)?.Value;
    }

    public void SetVariable(string name, object value)
    {
        ulong id = ConceptIdBuilder.CreateIdFromSignature(name, 2, 1, 0);
        Memory.SetVariable(id, 0, value);
        // Only this method raises OnVariableChanged; writes made by the runtime or by
        // MockLlmTranslate do not.
        OnVariableChanged?.Invoke(id, value);
    }

    public void RegisterCompositeConcept(string name, List<ulong> sequence)
    {
        // The final argument is fixed at 0, so the same name always yields the same ID, unlike
        // RegisterPattern, which raises the count until the ID is unused.
        ulong conceptId = ConceptIdBuilder.CreateIdFromSignature(name, 255, 16, 0);
        var cc = new CompositeConcept(conceptId, name, sequence);
        KnowledgeBase.Register(cc);
        Log($"[REGISTER]: {name} ({ConceptIdBuilder.ToHexString(conceptId)})");
    }
    
    private void Log(string message)
    {
        Console.WriteLine(message);
        OnLog?.Invoke(message);
    }
    
    public void Reset()
    {
        // Only runtime state is reset; the knowledge base and the imported functions stay as they
        // are.
        Runtime.Reset();
        Log("[RESET]: System memory cleared");
    }
    
    public string GetStats()
    {
        return $"Functions: {FunctionEngine.Count}, Concepts: {KnowledgeBase.Count}, Memory Depth: {Memory.Depth}";
    }
}
