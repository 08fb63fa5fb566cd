/*
 * Saved window position, size and maximized flag, all plain values.
 */
namespace OBMENIA.Core.Domain.Entities;

public class WindowState
{
    public int X { get; set; }
    public int Y { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public bool IsMaximized { get; set; }
}
