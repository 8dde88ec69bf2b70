/*
 * Builds the two-piece entrance near the starting altar. A floor slab goes AltarGateDistance
 * toward smaller z, and the role-tagged portal stands 0.25 m above the slab's centre height.
 */
using System.Collections.Generic;

namespace PortalHall.Core
{
    // Вход в Чертог у стартового алтаря: плита пола и портал
    // в AltarGateDistance от точки алтаря.
    public static class AltarGateLayout
    {
        // tx/ty/tz — точка алтаря; вход ставится в сторону меньших z
        public static List<DecorItem> Build(float tx, float ty, float tz, Style s)
        {
            float z = tz - s.AltarGateDistance;
            return new List<DecorItem>
            {
                new DecorItem("Piece_grausten_floor_4x4", tx, ty, z, 0f, 0f, FameRoles.AltarFloor),
                new DecorItem(s.Portal, tx, ty + 0.25f, z, 0f, 0f, FameRoles.AltarPortal)
            };
        }
    }
}
