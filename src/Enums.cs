/*
 * Declares four value-only enumerations with no explicit numbers, so members count from zero in
 * declared order.
 */
namespace ValvoLor;

public enum AiKind { Script, Scene, Pitch }

public enum AnalysisTopic { Structure, Pace, Characters, Dialogue, Logic, Pitch }

public enum IntegrityState { Ok, FirstRun, Modified, Unsigned, Unknown, BadChain }

public enum CloudState { Unchanged, Updated, SignedOut, NeedsSignIn, Offline }
