/*
 * Holds a block's kind, which defaults to Action, and its runs; TextBlock builds a block from one
 * run with no formatting set.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using static ValvoLor.OdtExport;

namespace ValvoLor;

public sealed class BlockData
{
    public BlockKind Kind { get; set; } = BlockKind.Action;
    public List<RunData> Runs { get; set; } = [];
    public static BlockData TextBlock(BlockKind kind, string text) => new() { Kind = kind, Runs = [new RunData { Text = text }] };
}
