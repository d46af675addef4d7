/*
 * Routes a kernel operation, named by its full signature string, to the static handler that
 * implements it and returns whatever that handler returns. The comment labels inside the switch
 * group the arms by handler class, such as math.double for MathDouble and list for ListOps. Any
 * string that matches no arm, including null, reaches the discard arm and throws
 * InvalidOperationException with the signature in the message.
 */
using System;
using System.Collections.Generic;

namespace ZalvoTo.Kernel.Registry;

/// <summary>
/// Being internal, only code in this assembly can call the dispatcher directly.
/// </summary>
internal static class KernelNativeDispatch
{
    /// <summary>
    /// Matching is an exact, case-sensitive string comparison on the whole signature. Namespace,
    /// method name, full parameter type names and generic spelling must match character for
    /// character. For example, "System.Collections.Generic.List&lt;System.Object&gt;" has no
    /// spaces, and "Int32" is not the same as "Int64". Typed overloads are separate keys.
    /// "Add(System.Double,System.Double)" and "Add(System.Int64,System.Int64)" reach different
    /// handlers, so the caller must build the signature for the operand types it actually holds.
    /// Most operations sit directly under "ZalvoTo.Kernel.", but the Json, Time, Hash, Core
    /// and System groups add a segment such as "ZalvoTo.Kernel.Json.Parse". Both "UtcNow()"
    /// and "Time.Now()" exist as distinct keys. The argument list is passed through untouched.
    /// Arity, casting and null handling belong to each handler, not to this switch.
    /// </summary>
    public static object Invoke(string signature, IReadOnlyList<object> args)
    {
        // A switch expression rejects a case that repeats an earlier one, so each signature here
        // leads to exactly one handler. A new operation needs its own arm. A near miss such as
        // "ZalvoTo.Kernel.Add(System.Int32,System.Int32)" has no arm, so it falls to the default
        // and throws instead of being widened to the Int64 handler.
        return signature switch
        {
            // math.double
            "ZalvoTo.Kernel.Add(System.Double,System.Double)" => MathDouble.Add(args),
            "ZalvoTo.Kernel.Sub(System.Double,System.Double)" => MathDouble.Sub(args),
            "ZalvoTo.Kernel.Mul(System.Double,System.Double)" => MathDouble.Mul(args),
            "ZalvoTo.Kernel.Div(System.Double,System.Double)" => MathDouble.Div(args),
            "ZalvoTo.Kernel.Mod(System.Double,System.Double)" => MathDouble.Mod(args),
            "ZalvoTo.Kernel.Abs(System.Double)" => MathDouble.Abs(args),
            "ZalvoTo.Kernel.Min(System.Double,System.Double)" => MathDouble.Min(args),
            "ZalvoTo.Kernel.Max(System.Double,System.Double)" => MathDouble.Max(args),
            "ZalvoTo.Kernel.Pow(System.Double,System.Double)" => MathDouble.Pow(args),
            "ZalvoTo.Kernel.Sqrt(System.Double)" => MathDouble.Sqrt(args),
            "ZalvoTo.Kernel.Clamp(System.Double,System.Double,System.Double)" => MathDouble.Clamp(args),
            "ZalvoTo.Kernel.Round(System.Double)" => MathDouble.Round(args),
            "ZalvoTo.Kernel.Floor(System.Double)" => MathDouble.Floor(args),
            "ZalvoTo.Kernel.Ceiling(System.Double)" => MathDouble.Ceiling(args),

            // math.int64
            "ZalvoTo.Kernel.Add(System.Int64,System.Int64)" => MathInt64.Add(args),
            "ZalvoTo.Kernel.Sub(System.Int64,System.Int64)" => MathInt64.Sub(args),
            "ZalvoTo.Kernel.Mul(System.Int64,System.Int64)" => MathInt64.Mul(args),
            "ZalvoTo.Kernel.Div(System.Int64,System.Int64)" => MathInt64.Div(args),
            "ZalvoTo.Kernel.Mod(System.Int64,System.Int64)" => MathInt64.Mod(args),
            "ZalvoTo.Kernel.Abs(System.Int64)" => MathInt64.Abs(args),
            "ZalvoTo.Kernel.Min(System.Int64,System.Int64)" => MathInt64.Min(args),
            "ZalvoTo.Kernel.Max(System.Int64,System.Int64)" => MathInt64.Max(args),
            "ZalvoTo.Kernel.Clamp(System.Int64,System.Int64,System.Int64)" => MathInt64.Clamp(args),

            // compare.double
            "ZalvoTo.Kernel.Eq(System.Double,System.Double)" => CompareDouble.Eq(args),
            "ZalvoTo.Kernel.Ne(System.Double,System.Double)" => CompareDouble.Ne(args),
            "ZalvoTo.Kernel.Gt(System.Double,System.Double)" => CompareDouble.Gt(args),
            "ZalvoTo.Kernel.Ge(System.Double,System.Double)" => CompareDouble.Ge(args),
            "ZalvoTo.Kernel.Lt(System.Double,System.Double)" => CompareDouble.Lt(args),
            "ZalvoTo.Kernel.Le(System.Double,System.Double)" => CompareDouble.Le(args),

            // compare.int64
            "ZalvoTo.Kernel.Eq(System.Int64,System.Int64)" => CompareInt64.Eq(args),
            "ZalvoTo.Kernel.Ne(System.Int64,System.Int64)" => CompareInt64.Ne(args),
            "ZalvoTo.Kernel.Gt(System.Int64,System.Int64)" => CompareInt64.Gt(args),
            "ZalvoTo.Kernel.Ge(System.Int64,System.Int64)" => CompareInt64.Ge(args),
            "ZalvoTo.Kernel.Lt(System.Int64,System.Int64)" => CompareInt64.Lt(args),
            "ZalvoTo.Kernel.Le(System.Int64,System.Int64)" => CompareInt64.Le(args),

            // compare.string
            "ZalvoTo.Kernel.Eq(System.String,System.String)" => CompareString.Eq(args),
            "ZalvoTo.Kernel.Ne(System.String,System.String)" => CompareString.Ne(args),

            // logic
            "ZalvoTo.Kernel.Not(System.Boolean)" => Logic.Not(args),
            "ZalvoTo.Kernel.And(System.Boolean,System.Boolean)" => Logic.And(args),
            "ZalvoTo.Kernel.Or(System.Boolean,System.Boolean)" => Logic.Or(args),
            "ZalvoTo.Kernel.Xor(System.Boolean,System.Boolean)" => Logic.Xor(args),
            "ZalvoTo.Kernel.IfElse(System.Boolean,System.Object,System.Object)" => Logic.IfElse(args),
            "ZalvoTo.Kernel.IsNull(System.Object)" => Logic.IsNull(args),

            // string
            "ZalvoTo.Kernel.Concat(System.String,System.String)" => StringOps.Concat(args),
            "ZalvoTo.Kernel.Length(System.String)" => StringOps.Length(args),
            "ZalvoTo.Kernel.Substring(System.String,System.Int32,System.Int32)" => StringOps.Substring(args),
            "ZalvoTo.Kernel.IndexOf(System.String,System.String)" => StringOps.IndexOf(args),
            "ZalvoTo.Kernel.Contains(System.String,System.String)" => StringOps.Contains(args),
            "ZalvoTo.Kernel.StartsWith(System.String,System.String)" => StringOps.StartsWith(args),
            "ZalvoTo.Kernel.EndsWith(System.String,System.String)" => StringOps.EndsWith(args),
            "ZalvoTo.Kernel.Trim(System.String)" => StringOps.Trim(args),
            "ZalvoTo.Kernel.ToLower(System.String)" => StringOps.ToLower(args),
            "ZalvoTo.Kernel.ToUpper(System.String)" => StringOps.ToUpper(args),
            "ZalvoTo.Kernel.Replace(System.String,System.String,System.String)" => StringOps.Replace(args),
            "ZalvoTo.Kernel.Split(System.String,System.String)" => StringOps.Split(args),
            "ZalvoTo.Kernel.Join(System.String,System.Collections.Generic.List<System.Object>)" => StringOps.Join(args),
            "ZalvoTo.Kernel.ToString(System.Object)" => StringOps.ToString(args),

            // convert
            "ZalvoTo.Kernel.ToDouble(System.Object)" => ConvertOps.ToDouble(args),
            "ZalvoTo.Kernel.ToInt64(System.Object)" => ConvertOps.ToInt64(args),
            "ZalvoTo.Kernel.ParseDouble(System.String)" => ConvertOps.ParseDouble(args),
            "ZalvoTo.Kernel.ParseInt64(System.String)" => ConvertOps.ParseInt64(args),
            "ZalvoTo.Kernel.ParseBool(System.String)" => ConvertOps.ParseBool(args),
            "ZalvoTo.Kernel.ToBool(System.Object)" => ConvertOps.ToBool(args),

            // list
            "ZalvoTo.Kernel.ListCreate()" => ListOps.Create(args),
            "ZalvoTo.Kernel.ListAdd(System.Collections.Generic.List<System.Object>,System.Object)" => ListOps.Add(args),
            "ZalvoTo.Kernel.ListGetAt(System.Collections.Generic.List<System.Object>,System.Int32)" => ListOps.GetAt(args),
            "ZalvoTo.Kernel.ListSetAt(System.Collections.Generic.List<System.Object>,System.Int32,System.Object)" => ListOps.SetAt(args),
            "ZalvoTo.Kernel.ListCount(System.Collections.Generic.List<System.Object>)" => ListOps.Count(args),
            "ZalvoTo.Kernel.ListConcat(System.Collections.Generic.List<System.Object>,System.Collections.Generic.List<System.Object>)" => ListOps.Concat(args),

            // dict
            "ZalvoTo.Kernel.DictCreate()" => DictOps.Create(args),
            "ZalvoTo.Kernel.DictSet(System.Collections.Generic.Dictionary<System.String,System.Object>,System.String,System.Object)" => DictOps.Set(args),
            "ZalvoTo.Kernel.DictGet(System.Collections.Generic.Dictionary<System.String,System.Object>,System.String)" => DictOps.Get(args),
            "ZalvoTo.Kernel.DictContainsKey(System.Collections.Generic.Dictionary<System.String,System.Object>,System.String)" => DictOps.ContainsKey(args),
            "ZalvoTo.Kernel.DictCount(System.Collections.Generic.Dictionary<System.String,System.Object>)" => DictOps.Count(args),
            "ZalvoTo.Kernel.DictRemove(System.Collections.Generic.Dictionary<System.String,System.Object>,System.String)" => DictOps.Remove(args),

            // json
            "ZalvoTo.Kernel.Json.Parse(System.String)" => JsonOps.Parse(args),
            "ZalvoTo.Kernel.Json.Stringify(System.Object)" => JsonOps.Stringify(args),

            // time
            "ZalvoTo.Kernel.UtcNow()" => TimeOps.UtcNow(args),
            "ZalvoTo.Kernel.AddDays(System.DateTime,System.Double)" => TimeOps.AddDays(args),
            "ZalvoTo.Kernel.ToIso8601(System.DateTime)" => TimeOps.ToIso8601(args),
            "ZalvoTo.Kernel.Time.Now()" => TimeOps.Now(args),
            "ZalvoTo.Kernel.Time.ParseIso8601(System.String)" => TimeOps.ParseIso8601(args),

            // hash
            "ZalvoTo.Kernel.Hash.Sha256(System.String)" => HashOps.Sha256(args),

            // core
            "ZalvoTo.Kernel.Core.Random()" => CoreOps.Random(args),

            // system
            "ZalvoTo.Kernel.System.GetManifest()" => SystemOps.GetManifest(args),
            "ZalvoTo.Kernel.System.SignatureToId(System.String)" => SystemOps.SignatureToId(args),

            // debug
            "ZalvoTo.Kernel.Print(System.Object)" => DebugOps.Print(args),
            "ZalvoTo.Kernel.TypeOf(System.Object)" => DebugOps.TypeOf(args),

            _ => throw new InvalidOperationException($"Unknown kernel signature: {signature}")
        };
    }
}
