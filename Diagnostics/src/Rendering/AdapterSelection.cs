/*
 * Holds the adapter rows, the index Chon into them and the ThieuDriver flag; Chon starts at -1,
 * which is outside any list.
 */
using System.Collections.Generic;
using FlashTool;

namespace Rendering;

internal sealed class AdapterSelection
{
    public int Chon = -1;
    public List<AdapterTools.DeviceRow> Items = new List<AdapterTools.DeviceRow>();
    public bool ThieuDriver;
}
