/*
 * Enumerates three kinds of lost-data evidence; the default value is SameSegment.
 */
using WellaRio.Oracle.Blocks;

namespace WellaRio.Oracle.Recovery;

public enum LostDataEvidence { SameSegment, DictionaryRecord, StructureOnly }
