namespace Rendering;

/// <summary>Level of a status line: normal, warning, error, or highlighted.</summary>
internal enum MessageLevel { Thuong, Vang, Do, Diem }
