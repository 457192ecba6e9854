/*
 * Lists the seven kinds of screenplay block that scenes are built from.
 */
namespace ValvoLor;

public enum BlockKind { Heading, Action, Character, Dialogue, Parenthetical, Transition, Shot }
