using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FinallyGridPlanting
{
    public sealed partial class GridPayments
    {
        /// <summary>
        /// Plans the free cells of a 3x3 grid centred on the original: rows ahead of and behind it,
        /// columns to its left and right as rotation faces, two grow radii apart, at its height, always
        /// in the same order. A cell is free while no other plant stands within the grow radius of it.
        /// The seed is the item that the crop's piece takes first.
        /// </summary>
        private static bool TryPlan(ZDO original,out Vector3[] positions,out ItemDrop seed,Quaternion rotation)
        {
            positions=Array.Empty<Vector3>();
            var prefab=ZNetScene.instance.GetPrefab(original.GetPrefab());
            seed=prefab!=null&&IsCrop(prefab.name)?prefab.GetComponent<Piece>()?.m_resources.FirstOrDefault()?.m_resItem:null;
            if(seed==null)return false;
            var radius=prefab.GetComponent<Plant>().m_growRadius;var center=original.GetPosition();var near=new List<ZDO>();
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(center),1,near);
            near.RemoveAll(z=>z.m_uid==original.m_uid||ZNetScene.instance.GetPrefab(z.GetPrefab())?.GetComponent<Plant>()==null);
            positions=(from row in new[]{1,0,-1} from column in new[]{-1,0,1} where row!=0||column!=0
                let offset=rotation*new Vector3(column*2*radius,0,row*2*radius) let cell=new Vector3(center.x+offset.x,center.y,center.z+offset.z)
                where !near.Any(z=>(z.GetPosition()-cell).sqrMagnitude<radius*radius)
                select cell).ToArray();
            return positions.Length>0;
        }
    }
}
