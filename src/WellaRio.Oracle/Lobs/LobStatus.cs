/*
 * Enumerates the possible states of a LOB value; Null is the zero value and so the default.
 */
using WellaRio.Oracle.Types;

namespace WellaRio.Oracle.Lobs;

public enum LobStatus { Null, Ok, Unsupported, Damaged, Unreadable, Missing }
