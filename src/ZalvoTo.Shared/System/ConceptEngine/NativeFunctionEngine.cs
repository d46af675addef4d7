/*
 * Maps concept ids to actions that read and write a MemoryContext, where every argument is itself
 * a variable id. The constructor registers the built-ins through Register, which derives each id
 * from the name with ConceptIdBuilder. RegisterAction stores or replaces an entry, and Execute
 * looks the id up and runs it. The arithmetic built-ins share one wrapper: it reads both operands
 * through TryReadNumber as decimals and stores the result back as an int or a double.
 */
using System.Globalization;

namespace ZalvoTo.Shared.System.ConceptEngine
{
    /// <summary>
    /// The hard-wired behaviours of the concept runtime, keyed by concept id. It starts with the
    /// built-ins SET (copy a value), ADD, SUB, MUL and DIV (first two arguments into the third);
    /// LibraryImporter adds imported methods through RegisterAction.
    /// </summary>
    public class NativeFunctionEngine
    {
        /// <summary>
        /// Each id keeps a display name beside its action, and registering the same id again
        /// replaces both.
        /// </summary>
        private readonly Dictionary<ulong, (string Name, Action<MemoryContext, List<ulong>> Action)> actions = new();

        public NativeFunctionEngine()
        {
            Register("SET", ConceptIdBuilder.TYPE_PRIMITIVE, (memory, args) =>
            {
                // args[0] is the target and args[1] the source; if the source variable is missing,
                // the target is still written with type id 0 and a null value.
                if (args.Count < 2)
                    return;
                var source = memory.GetVariable(args[1]);
                memory.SetVariable(args[0], source?.TypeId ?? 0, source?.Value);
            });
            RegisterArithmetic("ADD", (a, b) => a + b);
            RegisterArithmetic("SUB", (a, b) => a - b);
            RegisterArithmetic("MUL", (a, b) => a * b);
            // Division by zero yields null, which the arithmetic wrapper treats as no result, so
            // the target keeps its old value.
            RegisterArithmetic("DIV", (a, b) => b == 0m ? null : a / b);
        }

        public int Count => actions.Count;

        public bool IsRegistered(ulong id) => actions.ContainsKey(id);

        /// <summary>Registers or replaces the behaviour under an id.</summary>
        public void RegisterAction(ulong id, string signature, Action<MemoryContext, List<ulong>> action)
        {
            ArgumentNullException.ThrowIfNull(action);
            // With a blank signature, the hex form of the id becomes the name.
            actions[id] = (string.IsNullOrWhiteSpace(signature) ? ConceptIdBuilder.ToHexString(id) : signature, action);
        }

        public string? GetFunctionName(ulong id) => actions.TryGetValue(id, out var entry) ? entry.Name : null;

        /// <summary>
        /// Copying the keys lets a caller keep enumerating while actions are registered.
        /// </summary>
        public IEnumerable<ulong> GetAllActionIds() => actions.Keys.ToList();

        /// <summary>Runs the behaviour; an unknown id throws KeyNotFoundException.</summary>
        public void Execute(ulong id, MemoryContext memory, List<ulong> args)
        {
            if (!actions.TryGetValue(id, out var entry))
                throw new KeyNotFoundException("No native function registered for " + ConceptIdBuilder.ToHexString(id));
            // A null argument list becomes empty, so each built-in sees too few arguments and
            // returns without writing.
            entry.Action(memory, args ?? new List<ulong>());
        }

        private void Register(string name, byte type, Action<MemoryContext, List<ulong>> action)
            => RegisterAction(ConceptIdBuilder.CreateIdFromSignature(name, ConceptIdBuilder.DOMAIN_ACTION, type, 0), name, action);

        /// <summary>
        /// Reads the first two arguments as numbers and stores the result in the third; an int
        /// result stays an int. Missing or non-numeric values leave the target untouched.
        /// </summary>
        private void RegisterArithmetic(string name, Func<decimal, decimal, decimal?> operation)
        {
            Register(name, ConceptIdBuilder.TYPE_MATH, (memory, args) =>
            {
                if (args.Count < 3
                    || !TryReadNumber(memory.GetVariable(args[0])?.Value, out var left, out var leftIsInt)
                    || !TryReadNumber(memory.GetVariable(args[1])?.Value, out var right, out var rightIsInt))
                    return;
                var result = operation(left, right);
                if (result is not decimal value)
                    return;
                // An int result needs both operands to be integer types, a whole value and the int
                // range: 6 DIV 2 stores int 3, 7 DIV 2 stores double 3.5, and two longs summing to
                // 3,000,000,000 store a double.
                object stored = leftIsInt && rightIsInt && value == decimal.Truncate(value) && value >= int.MinValue && value <= int.MaxValue
                    ? (object)(int)value
                    : (double)value;
                memory.SetVariable(args[2], 0, stored);
            });
        }

        private static bool TryReadNumber(object? value, out decimal number, out bool isInt)
        {
            // This applies to boxed numbers; the string branch below sets isInt again from its own
            // parse.
            isInt = value is int or long or short or byte;
            switch (value)
            {
                case null:
                    number = 0;
                    return false;
                // Strings are kept out because string implements IConvertible; here a DateTime
                // throws InvalidCastException and reads as not a number.
                case IConvertible convertible when value is not string:
                    try
                    {
                        number = convertible.ToDecimal(CultureInfo.InvariantCulture);
                        return true;
                    }
                    catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException)
                    {
                        number = 0;
                        return false;
                    }
                default:
                    // "12" parses both ways and counts as an int; "1,000" fails the Integer style
                    // but parses as decimal 1000 under Number, so it is read as non-int and the
                    // result is stored as a double.
                    isInt = int.TryParse(value.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out _);
                    return decimal.TryParse(value.ToString(), NumberStyles.Number, CultureInfo.InvariantCulture, out number);
            }
        }
    }
}
