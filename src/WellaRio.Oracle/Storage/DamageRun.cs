/*
 * Records Count consecutive blocks, beginning at Start, that share one BlockState.
 */
namespace WellaRio.Oracle.Storage;

public readonly record struct DamageRun(uint Start, uint Count, BlockState State);
