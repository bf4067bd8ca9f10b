/*
 * Enumerates six block states; Good is the zero value, so default(BlockState) is Good.
 */
namespace WellaRio.Oracle.Storage;

public enum BlockState { Good, Empty, ChecksumMismatch, Misplaced, Fractured, NotOracle }
