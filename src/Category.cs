/*
 * Defines four named categories: performance, memory, graphics and diagnostics.
 */
namespace LeanHeim;

internal enum Category
{
    Performance,
    Memory,
    Graphics,
    Diagnostics,
}
