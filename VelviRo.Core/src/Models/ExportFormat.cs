/*
 * Output format choices for general exports and for call exports, which offer text only.
 */
namespace VelviRo.Core.Models;

public enum ExportFormat
{
    PlainText = 0,
    Json = 1,
    Csv = 2,
}

public enum CallExportFormat
{
    Txt = 0,
}
