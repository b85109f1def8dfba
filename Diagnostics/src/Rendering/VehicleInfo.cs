/*
 * Holds vehicle fields; HasIdentity is true once Model, Series or DongCo is set.
 */
using FlashTool;

namespace Rendering
{
    internal class VehicleInfo
    {
        public string Hang, Model, Series, Year, DongCo, DungTich, GrossWeight;
        public bool HasIdentity => Model != null || Series != null || DongCo != null;
    }
}
