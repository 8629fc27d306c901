using System.Text;

namespace WeltaVio.Decoders.Typedstream.Internal;

/// <summary>
/// Walks the two class chains a typedstream archive emits at the
/// <c>NSAttributedString</c> root and verifies the string-side typed-values
/// header before the payload reader takes over.
/// </summary>
internal sealed class ClassChainWalker
{
    private const byte BackRefMarker = 0x92;
    private const byte NewClassMarker = 0x84;
    private const byte EndOfClassChainMarker = 0x85;

    private readonly RunPayloadReader _runPayloadReader;

    internal ClassChainWalker(RunPayloadReader runPayloadReader)
    {
        _runPayloadReader = runPayloadReader;
    }

    /// <summary>
    /// Walks the two class-chain runs the archive emits at the
    /// <c>NSAttributedString</c> root. Returns a short failure string on
    /// any structural mismatch; <c>null</c> on success.
    /// </summary>
    /// <remarks>
    /// Expected layout after the header:
    /// <code>
    /// 84 01 40                            — opening scaffold
    /// 84 [namelen] [name] [reserved]      — root class (NSMutableAttributedString / NSAttributedString)
    /// (84 [namelen] [name] [reserved])*   — parent chain, up to NSObject
    /// 85 92                               — end-of-chain marker + back-ref marker
    /// 84 [namelen] [name] [reserved]      — second chain root (NSMutableString / NSString)
    /// (84 [namelen] [name] [reserved])*   — parent chain, up to NSString / NSObject
    /// [back-ref ≥ 0x92]                   — typed-values header
    /// 84 01 2B                            — "+" string-content run
    /// </code>
    /// </remarks>
    internal string? WalkAttributedStringClassChain(TypedstreamReader reader)
    {
        if (!ConsumeBytes(reader, [0x84, 0x01, 0x40]))
            return "class chain opening scaffold mismatch";

        var rootARecord = ReadNamedClassRecord(reader);
        if (rootARecord.FailureReason is not null) return rootARecord.FailureReason;

        if (rootARecord.Definition!.Name is not ("NSMutableAttributedString" or "NSAttributedString"))
            return $"unexpected root class: {rootARecord.Definition.Name}";

        // The parent chain has no length limit. It ends at the first byte that is not 0x84, or
        // right after NSObject. In that case a further 0x84 then fails the end-of-chain check.
        while (reader.HasRemaining(1) && reader.PeekByte() == NewClassMarker)
        {
            var record = ReadNamedClassRecord(reader);
            if (record.FailureReason is not null) return record.FailureReason;
            if (record.Definition!.Name == "NSObject") break;
        }

        // 85 92 must follow the parent chain directly, with no bytes in between.
        if (!ConsumeBytes(reader, [EndOfClassChainMarker, BackRefMarker]))
            return "end-of-chain marker missing or malformed";

        var rootBRecord = ReadNamedClassRecord(reader);
        if (rootBRecord.FailureReason is not null) return rootBRecord.FailureReason;

        if (rootBRecord.Definition!.Name is not ("NSMutableString" or "NSString"))
            return $"unexpected NSString-side root class: {rootBRecord.Definition.Name}";

        while (reader.HasRemaining(1) && reader.PeekByte() == NewClassMarker)
        {
            var record = ReadNamedClassRecord(reader);
            if (record.FailureReason is not null) return record.FailureReason;
            // Unlike the first chain, this one also stops at NSString, because that class can end
            // the string-side chain.
            if (record.Definition!.Name is "NSString" or "NSObject") break;
        }

        // Four bytes covers the one-byte tag plus 84 01 2B. The tag's value is only range-checked
        // and not used further.
        if (!reader.HasRemaining(4)) return "typed-values header truncated";
        var backRefTag = reader.ReadByte();
        if (backRefTag < BackRefMarker) return $"typed-values header: expected back-reference (≥ 0x92), got 0x{backRefTag:X2}";

        if (!ConsumeBytes(reader, [0x84, 0x01, 0x2B])) return "typed-values header: expected 84 01 2B (new string \"+\")";

        return null;
    }

    /// <summary>
    /// Reads a subsequent (back-referenced) run inside a multi-segment
    /// attributed-string archive. Discards the per-run class refresh and
    /// hands the payload reader control.
    /// </summary>
    /// <remarks>
    /// Layout per back-referenced segment:
    /// <code>
    /// 92                              — back-ref marker
    /// (84){1,4}                       — class markers
    /// [namelen] [classname] [reserved]
    /// [back-ref ≥ 0x92]               — typed-values header
    /// 84 01 2B                        — typed-values "+" opcode
    /// </code>
    /// </remarks>
    internal RunResult ReadSubsequentRun(TypedstreamReader reader)
    {
        // The short-circuit means ReadByte runs only when at least one byte remains.
        if (!reader.HasRemaining(1) || reader.ReadByte() != BackRefMarker)
            return new RunResult(null, "subsequent-run: expected back-reference marker 0x92");

        // Consume up to four back-to-back 0x84 class markers.
        const int maximumSubsequentRunClassMarkers = 4;
        var markerCount = 0;
        // With the cap of 4, a fifth 0x84 is read as the name length. Since 0x84 is 0x80 or more,
        // it is then rejected as out of range.
        while (reader.HasRemaining(1) && reader.PeekByte() == NewClassMarker && markerCount < maximumSubsequentRunClassMarkers)
        {
            reader.ReadByte();
            markerCount++;
        }

        if (markerCount == 0)
            return new RunResult(null, "subsequent-run: missing 0x84 prefix before class name");

        if (!reader.HasRemaining(1))
            return new RunResult(null, "subsequent-run: truncated at class name length");
        var nameLength = reader.ReadByte();
        // Valid name lengths are 1 to 0x7F. The next check needs the name plus the reserved byte,
        // for example 12 bytes for a length of 0x0B.
        if (nameLength >= 0x80 || nameLength == 0)
            return new RunResult(null, $"subsequent-run: class name length out of range: 0x{nameLength:X2}");
        if (!reader.HasRemaining(nameLength + 1))
            return new RunResult(null, "subsequent-run: truncated class name");

        // The class name is skipped without being read, so any name is accepted here.
        reader.Advance(nameLength);
        reader.ReadByte(); // reserved tail

        if (!reader.HasRemaining(4)) return new RunResult(null, "subsequent-run: typed-values header truncated");
        var backRefTag = reader.ReadByte();
        if (backRefTag < BackRefMarker)
            return new RunResult(null, $"subsequent-run: expected back-reference (≥ 0x92) in typed-values header, got 0x{backRefTag:X2}");
        if (!ConsumeBytes(reader, [0x84, 0x01, 0x2B]))
            return new RunResult(null, "subsequent-run: expected 84 01 2B in typed-values header");

        return _runPayloadReader.ReadRunPayload(reader);
    }

    private static NamedClassRecordResult ReadNamedClassRecord(TypedstreamReader reader)
    {
        const int maximumNamedClassRecordMarkerCount = 4;

        var markerCount = 0;
        // If this loop stops because the data ran out, the next ReadByte is left to the reader.
        // Any exception it throws becomes a failure reason in ObjectGraph.Extract.
        while (reader.HasRemaining(1) && reader.PeekByte() == NewClassMarker && markerCount < maximumNamedClassRecordMarkerCount)
        {
            reader.ReadByte();
            markerCount++;
        }

        if (markerCount == 0)
            return new NamedClassRecordResult(null, "class record missing 0x84 opcode");

        var nameLength = reader.ReadByte();
        if (nameLength >= 0x80 || nameLength == 0)
            return new NamedClassRecordResult(null, $"class name length out of range: 0x{nameLength:X2}");
        if (!reader.HasRemaining(nameLength + 1))
            return new NamedClassRecordResult(null, "truncated class name");

        var name = Encoding.ASCII.GetString(reader.PeekSpan(reader.Position, nameLength));
        reader.Advance(nameLength);

        // The reserved byte is kept as ClassDefinition.Version. Parent is always null here,
        // because the walker does not link records.
        var reserved = reader.ReadByte();

        return new NamedClassRecordResult(new ClassDefinition(name, reserved, null), null);
    }

    /// <summary>
    /// Returns false without consuming anything if the input is short. On a mismatch the bytes up
    /// to the bad one are already consumed, which is harmless because every caller then returns a
    /// failure.
    /// </summary>
    private static bool ConsumeBytes(TypedstreamReader reader, ReadOnlySpan<byte> expected)
    {
        if (!reader.HasRemaining(expected.Length))
            return false;
        for (var i = 0; i < expected.Length; i++)
        {
            if (reader.ReadByte() != expected[i]) return false;
        }

        return true;
    }

    private readonly record struct NamedClassRecordResult(ClassDefinition? Definition, string? FailureReason);
}
