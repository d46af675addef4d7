/*
 * Runs concept instruction sequences parsed from JSON through ConceptRuntime with a verifier,
 * against either the shared kernel registry or a fresh in-memory one. It checks slot memory after
 * a run, kernel natives looked up by signature hash, and verifier rejection. Literal ids, slot ids
 * and Get indexes line up because all of them come from the same number through S.
 */
using ZalvoTo.Core.Services.ConceptRuntime;
using ZalvoTo.Kernel.Registry;

namespace ZalvoTo.Tests;

public class ConceptRuntimeTests
{
    private const string Gt = "$ZalvoTo.Kernel.Gt(System.Int64,System.Int64)";
    private const string Add = "$ZalvoTo.Kernel.Add(System.Int64,System.Int64)";
    private const string Sub = "$ZalvoTo.Kernel.Sub(System.Int64,System.Int64)";

    /// <summary>
    /// Turns a small number into the hex id form the JSON uses, so S(8) in an instruction and
    /// Get(8) on root memory name the same slot.
    /// </summary>
    private static string S(int n) => ConceptId.ToHex64((ulong)n);

    [Fact]
    public void LoopOverKernelNativesSumsToSix()
    {
        // Fills the shared static registry; several tests call this, so it runs more than once on
        // the same registry.
        KernelRegistry.RegisterAll(ConceptKernel.Registry);
        // acc = 0; for (n = 3; n > 0; n--) acc += n; slot 8 = acc
        var ir = $$"""
        {"literals":[
          {"id":"{{S(1)}}","type":"int","value":3},{"id":"{{S(2)}}","type":"int","value":0},
          {"id":"{{S(5)}}","type":"int","value":1},{"id":"{{S(6)}}","type":"int","value":0}],
         "instructions":[
          {"op":"CALL","target":"{{Gt}}","args":["{{S(1)}}","{{S(6)}}"],"dstSlot":"{{S(3)}}"},
          {"op":"JUMP_IF_FALSE","srcSlot":"{{S(3)}}","jumpTo":5},
          {"op":"CALL","target":"{{Add}}","args":["{{S(2)}}","{{S(1)}}"],"dstSlot":"{{S(2)}}"},
          {"op":"CALL","target":"{{Sub}}","args":["{{S(1)}}","{{S(5)}}"],"dstSlot":"{{S(1)}}"},
          {"op":"JUMP","jumpTo":0},
          {"op":"SET","dstSlot":"{{S(8)}}","srcSlot":"{{S(2)}}"},
          {"op":"RETURN"}]}
        """;

        var runtime = new ConceptRuntime(ConceptKernel.Registry, new ConceptVerifier());
        runtime.Execute(ConceptSequence.FromJson(ir));

        // Trace: n=3 gives acc 3, n=2 gives 5, n=1 gives 6; then Gt(0, 0) is false, JUMP_IF_FALSE
        // goes to instruction 5, and slot 2 is copied into slot 8.
        Assert.Equal(6L, runtime.RootMemory.Get(8)!.Value);
    }

    [Fact]
    public void ACompositeThatThrowsLeavesTheNextRunInRootMemory()
    {
        var registry = new InMemoryConceptRegistry();
        // The composite's only instruction jumps to 5, past the end of a one-instruction sequence.
        // Calling it must fail with InvalidOperationException, and the next Execute on the same
        // runtime must still load its literal into root memory.
        registry.RegisterComposite(7, ConceptSequence.FromJson("""{"instructions":[{"op":"JUMP","jumpTo":5}]}"""));
        var runtime = new ConceptRuntime(registry, new ConceptVerifier());

        Assert.Throws<InvalidOperationException>(() => runtime.Execute(ConceptSequence.FromJson($$"""{"instructions":[{"op":"CALL","target":"{{S(7)}}"}]}""")));
        runtime.Execute(ConceptSequence.FromJson($$"""{"literals":[{"id":"{{S(1)}}","type":"int","value":5}]}"""));

        Assert.Equal(5L, runtime.RootMemory.Get(1)!.Value);
    }

    [Fact]
    public void SignatureTargetHashesToTheKernelId()
    {
        KernelRegistry.RegisterAll(ConceptKernel.Registry);
        const string signature = "ZalvoTo.Kernel.System.SignatureToId(System.String)";
        var seq = ConceptSequence.FromJson($$"""{"instructions":[{"op":"CALL","target":"${{signature}}"}]}""");

        // The "$" target is parsed into an id under which the SignatureToId native is found, and
        // calling that native on its own signature must give that same id in hex.
        Assert.True(ConceptKernel.Registry.TryGetNative(seq.Atoms[0].TargetId!.Value, out var native));
        Assert.Equal(native(new object?[] { signature }), ConceptId.ToHex64(seq.Atoms[0].TargetId!.Value));
    }

    [Fact]
    public void SubstringWithAHugeLengthTakesTheRest()
    {
        KernelRegistry.RegisterAll(ConceptKernel.Registry);
        var id = ConceptKernel.Hash64("ZalvoTo.Kernel.Substring(System.String,System.Int32,System.Int32)");

        Assert.True(ConceptKernel.Registry.TryGetNative(id, out var substring));
        // A length of int.MaxValue from index 2 of "hello" yields the three remaining characters
        // instead of failing.
        Assert.Equal("llo", substring(new object?[] { "hello", 2, int.MaxValue }));
    }

    [Fact]
    public void VerifierRejectsNegativeJump()
    {
        var seq = ConceptSequence.FromJson("""{"instructions":[{"op":"JUMP","jumpTo":-1}]}""");

        Assert.Throws<ConceptVerificationException>(() => new ConceptVerifier().Verify(seq, new InMemoryConceptRegistry()));
    }
}
