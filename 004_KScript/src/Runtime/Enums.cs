/*
 * Runtime option enums; some members are aliases sharing another member's value.
 */
namespace KScript.Runtime;

/// <summary>
/// On and Trees are Full, and Blocks is Scopes, so either spelling parses to the same value.
/// </summary>
internal enum Compilation { Full, Regions, Scopes, Off, On = Full, Trees = Full, Blocks = Scopes }

internal enum ConfigLayerKind { Json, Manifest, Script, EnvFile, Environment, ProjectJson = Manifest, ProjectScript = Script }

public enum ExtraKeys { Drop, Keep, Error }

public enum LogLevel { Trace, Debug, Info, Warn, Error, Fatal, Off }

internal enum PlainKind { None, Number, String, Bool, Map, List, Any }

public enum RawText { Word, Handle, Slash }
