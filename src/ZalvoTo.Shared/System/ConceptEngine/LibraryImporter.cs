using System;
using System.Collections.Generic;
using System.Reflection;
using System.Linq;

namespace ZalvoTo.Shared.System.ConceptEngine
{
    /// <summary>
    /// Automatically imports methods from .NET libraries into the Concept Engine.
    /// Uses reflection to create HardWired behaviors that can be invoked via ConceptRuntime.
    /// </summary>
    public class LibraryImporter
    {
        private readonly NativeFunctionEngine engine;
        private readonly LogService log = LogService.Instance;
        private readonly Dictionary<ulong, string> descriptions = new();
        private readonly List<ImportedMethod> importedMethods = new();

        public LibraryImporter(NativeFunctionEngine engine)
        {
            this.engine = engine ?? throw new ArgumentNullException(nameof(engine));
        }

        /// <summary>
        /// Import all public static methods from a type.
        /// Skips complex methods with too many parameters (> 5).
        /// </summary>
        public int ImportStaticMethods(Type targetLibrary, byte domain, byte type)
        {
            if (targetLibrary == null)
            {
                log.Warning("LibraryImporter", "ImportStaticMethods called with null type");
                return 0;
            }

            var methods = targetLibrary.GetMethods(BindingFlags.Public | BindingFlags.Static);
            int imported = 0;

            foreach (var method in methods)
            {
                // Skip complex methods - keep it simple for Phase 1+2
                if (method.IsGenericMethod || method.GetParameters().Length > 5)
                    continue;

                try
                {
                    // Overloads share "Type.Method", and so share one ID; only the first overload
                    // found is kept.
                    ImportMethod(targetLibrary, method, domain, type);
                    imported++;
                }
                catch (Exception ex)
                {
                    log.Warning("LibraryImporter", $"Failed to import {method.Name}", ex.Message);
                }
            }

            log.Info("LibraryImporter", $"Imported {imported} methods from {targetLibrary.Name}");
            return imported;
        }

        /// <summary>
        /// Import a single method as a HardWired behavior.
        /// </summary>
        private void ImportMethod(Type library, MethodInfo method, byte domain, byte type)
        {
            string signature = library.Name + "." + method.Name;
            // Layer 0 marks imported methods as low-level, so IsHighLevel is false for them.
            ulong id = ConceptIdBuilder.CreateIdFromSignature(signature, domain, type, layer: 0);

            // Skip if already registered
            if (engine.IsRegistered(id))
                return;

            // Store description
            descriptions[id] = signature;

            // Create wrapper that invokes the method
            var wrapper = CreateWrapper(method);

            // Register with engine
            engine.RegisterAction(id, signature, wrapper);

            importedMethods.Add(new ImportedMethod
            {
                Id = id,
                Signature = signature,
                ParameterCount = method.GetParameters().Length,
                ReturnType = method.ReturnType.Name
            });
        }

        /// <summary>
        /// Create a lambda wrapper around a MethodInfo that converts ConceptIDs to arguments.
        /// </summary>
        private Action<MemoryContext, List<ulong>> CreateWrapper(MethodInfo method)
        {
            return (MemoryContext mem, List<ulong> argIds) =>
            {
                // Too few argument IDs is a silent no-op, not an error.
                var parameters = method.GetParameters();

                // Ensure we have enough arguments
                if (argIds.Count < parameters.Length)
                    return;

                // Prepare parameter array
                var args = new object?[parameters.Length];

                // Fetch variables from memory and convert to correct types
                for (int i = 0; i < parameters.Length; i++)
                {
                    // Looked up through the current scope chain; a missing variable gets the
                    // parameter type's default value.
                    var slot = mem.GetVariable(argIds[i]);
                    object? val = slot?.Value;

                    if (val == null)
                    {
                        // Provide default value for missing variables
                        args[i] = GetDefaultValue(parameters[i].ParameterType);
                    }
                    else
                    {
                        try
                        {
                            // Type conversion: Value -> Parameter type
                            args[i] = Convert.ChangeType(val, parameters[i].ParameterType);
                        }
                        catch
                        {
                            // Fallback: use value as-is
                            args[i] = val;
                        }
                    }
                }

                // Invoke the method
                object? result = method.Invoke(null, args);

                // If method returns a value and we have more arg IDs, store result
                if (method.ReturnType != typeof(void) && argIds.Count > parameters.Length)
                {
                    // Store return value in the next ID after parameters
                    ulong returnSlot = argIds[parameters.Length];
                    mem.SetVariable(returnSlot, 0, result);
                }
            };
        }

        /// <summary>
        /// Get a default value for a type (null for reference types, 0 for numeric).
        /// </summary>
        private object? GetDefaultValue(Type type)
        {
            if (type.IsValueType)
                return Activator.CreateInstance(type);
            return null;
        }

        /// <summary>
        /// Get the description of an imported concept.
        /// </summary>
        public string? GetDescription(ulong id)
        {
            return descriptions.TryGetValue(id, out var desc) ? desc : null;
        }

        /// <summary>
        /// Get all imported concept descriptions.
        /// </summary>
        public Dictionary<ulong, string> GetAllDescriptions()
        {
            return new Dictionary<ulong, string>(descriptions);
        }

        /// <summary>
        /// Get all imported methods.
        /// </summary>
        public List<ImportedMethod> GetImportedMethods()
        {
            return new List<ImportedMethod>(importedMethods);
        }
    }

    /// <summary>
    /// Metadata about an imported method.
    /// </summary>
    public class ImportedMethod
    {
        public ulong Id { get; set; }
        public string Signature { get; set; } = "";
        public int ParameterCount { get; set; }
        public string ReturnType { get; set; } = "";
    }

}
