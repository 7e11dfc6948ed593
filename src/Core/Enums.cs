namespace Moniker.Core;

// The numbers of the enums below that the editor's lists cast to and from are fixed; rules are
// saved by name, so members keep their names.

public enum RuleKind { Replace, Insert, Remove, Case, Number, Date, Photo, Music, Video, Folder, Tidy, Rearrange, Extension, List, Template }

/// <summary>What part of a file's name a rule works on.</summary>
public enum Part { Name = 0, Extension = 1, Both = 2 }

public enum Occur { All = 0, First = 1, Last = 2 }

public enum Place { Start = 0, End = 1, FromStart = 2, FromEnd = 3, Whole = 4 }

public enum RemoveMode { Range = 0, Before = 1, After = 2, Digits = 3, Brackets = 4, RepeatedSpaces = 5, Trim = 6 }

public enum CaseMode { Lower = 0, Upper = 1, Title = 2, Sentence = 3 }

public enum NumberStyle { Digits = 0, Letters = 1, Roman = 2 }

/// <summary>What a rule does with a file that lacks the detail it asks for.</summary>
public enum Missing { Skip = 0, Fallback = 1, Empty = 2 }

public enum SpaceMode { Keep = 0, ToDashes = 1, ToUnderscores = 2, DashesToSpaces = 3, UnderscoresToSpaces = 4 }

public enum ExtMode { Change, Lower, Upper, AddIfMissing }

public enum ListMode { Pairs = 0, Names = 1 }

/// <summary>The file details that must be read before the rules can name a file.</summary>
[Flags]
public enum Needs { None = 0, Photo = 1, Music = 2, Video = 4 }

/// <summary>What a batch does with the renamed files. The names are stored in the history.</summary>
public enum ActionMode { Rename, Copy, Move }

/// <summary>What is added from a folder: files 1, subfolders 2, folders 4.</summary>
[Flags]
public enum AddWhat { None = 0, Files = 1, Subfolders = 2, Folders = 4 }

public enum Kind { Picture, Music, Video, Document, Archive, File, Folder }
