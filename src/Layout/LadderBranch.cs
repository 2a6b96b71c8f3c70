using LadderEditor.Core.Compile;
using LadderEditor.Core.Models;

namespace LadderEditor.Core.Layout;

/// <summary>
/// Edits that change a rung's branch topology.
/// </summary>
public static class LadderBranch
{
    /// <summary>
    /// True when <see cref="Around"/> can succeed — exactly when a block wrap exists.
    /// Silent predicate for tool and shortcut availability; no exception handling needed at call sites.
    /// </summary>
    public static bool CanWrap(Rung rung, int start, int end)
    {
        // An empty rung or a negative endpoint is rejected before cloning, so the predicate costs
        // nothing for these common cases.
        if (rung.Instructions.Count == 0 || start < 0 || end < 0)
        {
            return false;
        }

        // Around normalises ranges and probes the block itself; Clone keeps the probe non-mutating.
        return Around(rung.Clone(), start, end) >= 0;
    }

    /// <summary>
    /// Bundles the instructions at <paramref name="start"/>..<paramref name="end"/> into a parallel
    /// branch: <c>STR</c> + <c>ORSTR</c> around a standalone block.
    /// </summary>
    /// <returns>The index of the inserted parallel contact, or <c>-1</c> when the block cannot be formed.</returns>
    public static int Around(Rung rung, int start, int end)
    {
        if (rung.Instructions.Count == 0)
        {
            return -1;
        }
        if (!TryNormalize(rung, ref start, ref end))
        {
            return -1;
        }

        Instruction first = rung.Instructions[start];

        // A run of parallel OR contacts is already a branch; another OR contact joins it.
        if (IsOrContact(first.Opcode))
        {
            if (!RangeIsAllOr(rung, start, end))
            {
                return -1;
            }
            // The new OR goes right after the last OR of the run, so the returned index is the
            // added contact and the existing run is left in order.
            rung.Instructions.Insert(end + 1, new Instruction(Opcode.Or));
            return end + 1;
        }

        // A lone leading contact takes its parallel contact directly below it.
        if (start == end && first.Opcode is Opcode.Str or Opcode.StrNot)
        {
            // Only a single STR or STR NOT qualifies; a longer range starting with STR falls
            // through to the block path below.
            rung.Instructions.Insert(start + 1, new Instruction(Opcode.Or));
            return start + 1;
        }

        bool startsBlock = Opcodes.StartsSeries(first.Opcode);
        if (!RangeIsBlock(rung, start, end, startsBlock))
        {
            // The selection may still balance once the stack operations right after it are included.
            int fixedEnd = end;
            bool found = false;
            // Each trailing stack operation is added one at a time and the range is rechecked, so
            // the shortest balancing extension wins; a non-stack instruction stops the search.
            while (fixedEnd + 1 < rung.Instructions.Count
                && Opcodes.IsStackOp(rung.Instructions[fixedEnd + 1].Opcode))
            {
                fixedEnd++;
                if (RangeIsBlock(rung, start, fixedEnd, startsBlock))
                {
                    found = true;
                    break;
                }
            }
            if (!found)
            {
                return -1;
            }
            end = fixedEnd;
        }

        // STR then ORSTR is inserted right after the block: the STR opens the parallel contact and
        // ORSTR merges it with the block, so the returned index is that STR.
        int insertAt = end + 1;
        rung.Instructions.Insert(insertAt, new Instruction(Opcode.Str));
        rung.Instructions.Insert(insertAt + 1, new Instruction(Opcode.OrStr));

        // A range led by an AND becomes its own series: it starts with STR and is joined back
        // with ANDSTR.
        if (first.Opcode is Opcode.And or Opcode.AndNot)
        {
            // The AND is rewritten in place before ANDSTR is inserted; ANDSTR lands after ORSTR so
            // the merged branch is joined back in series with what preceded the range.
            first.Opcode = first.Opcode == Opcode.AndNot ? Opcode.StrNot : Opcode.Str;
            rung.Instructions.Insert(insertAt + 2, new Instruction(Opcode.AndStr));
        }

        return insertAt;
    }

    /// <summary>
    /// Normalizes the range: orders the endpoints and trims stack operations and rung terminators
    /// off both ends. Returns false when the range is out of bounds, nothing remains, it touches a
    /// group-move pair, or it does not start with a contact or a group-move source.
    /// </summary>
    private static bool TryNormalize(Rung rung, ref int start, ref int end)
    {
        // Endpoints may arrive in either order from a drag selection; they are swapped before the
        // bounds check.
        if (start > end)
        {
            (start, end) = (end, start);
        }
        if (start < 0 || end >= rung.Instructions.Count)
        {
            return false;
        }

        // Trimming can empty the range, for example a selection of only stack operations, which is
        // rejected below.
        while (start <= end
            && (Opcodes.IsStackOp(rung.Instructions[start].Opcode)
                || Opcodes.IsRungTerminator(rung.Instructions[start].Opcode)))
        {
            start++;
        }
        while (end >= start
            && (Opcodes.IsStackOp(rung.Instructions[end].Opcode)
                || Opcodes.IsRungTerminator(rung.Instructions[end].Opcode)))
        {
            end--;
        }
        if (start > end)
        {
            return false;
        }
        // Any instruction belonging to a group-move pair blocks the wrap, because the loop rejects
        // the whole range.
        for (int index = start; index <= end; index++)
        {
            if (GroupMove.TryGetPair(rung.Instructions, index, out int _, out int _))
            {
                return false;
            }
        }

        // Only a contact or a group-move source can lead the range.
        return Opcodes.IsContact(rung.Instructions[start].Opcode) || rung.Instructions[start].Opcode == Opcode.Gstr;
    }

    private static bool IsOrContact(Opcode opcode) => opcode is Opcode.Or or Opcode.OrNot;

    private static bool RangeIsAllOr(Rung rung, int start, int end)
    {
        for (int index = start; index <= end; index++)
        {
            if (!IsOrContact(rung.Instructions[index].Opcode))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// True when the range forms one standalone block: it ends at its target stack depth — one above
    /// where it started when it opens a block — and never drops below that level, otherwise it would
    /// consume instructions outside the range.
    /// </summary>
    private static bool RangeIsBlock(Rung rung, int start, int end, bool startsBlock)
    {
        // The floor is the stack depth before the range runs, taken from the rest of the rung up
        // to start.
        int floor = RungStack.DepthAfter(rung.Instructions, start);
        // A range not opening a block must continue an existing series, so there has to be a value
        // on the stack to continue.
        if (!startsBlock && floor < 1)
        {
            return false;
        }
        // Example: with floor 1, a range starting with STR must end at depth 2; a range starting
        // with AND must end back at 1.
        int target = startsBlock ? floor + 1 : floor;
        int depth = floor;
        for (int index = start; index <= end; index++)
        {
            Opcode opcode = rung.Instructions[index].Opcode;
            if (Opcodes.IsRungTerminator(opcode))
            {
                return false;
            }
            int before = depth;
            // A non-null result from Step is treated as a stack error, which makes the range
            // unusable as a block.
            if (RungStack.Step(ref depth, opcode) is not null)
            {
                return false;
            }
            // Dropping under the target means the range consumed values pushed before it.
            if (depth < target)
            {
                return false;
            }
            if (index != start && !startsBlock)
            {
                // Past its start, a continuing range may neither fall back to the target depth
                // nor add an OR at it.
                if (depth == target && before > depth)
                {
                    return false;
                }
                if (depth == target && IsOrContact(opcode))
                {
                    return false;
                }
            }
        }
        // Reaching the end at any depth other than the target means the range is unbalanced.
        return depth == target;
    }
}
