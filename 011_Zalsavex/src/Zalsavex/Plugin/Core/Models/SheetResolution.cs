/*
 * Sheet output resolutions of 72, 150 or 300 DPI.
 */
namespace Zalsavex.Plugin.Core.Models;

public enum SheetResolution
{
    DPI_72,
    DPI_150,
    DPI_300
}
